/*
 * Exercises installer custom actions and session extensions against a Session built from
 * properties and a host callback. The callback records every message the code sends, and its
 * answer plays the user's part. Returning Cancel, or throwing InstallCanceledException, is how a
 * test simulates the user cancelling.
 */
using System.Reflection;
using TallaVik.Antivirus.Installer1.CustomActions.Enums;
using TallaVik.Antivirus.Installer1.CustomActions.Extensions;
using TallaVik.Antivirus.Installer1.CustomActions.Helpers;
using WixToolset.Dtf.WindowsInstaller;
using Actions = TallaVik.Antivirus.Installer1.CustomActions.CustomActions;

namespace TallaVik.Tests.CustomActions;

public class CustomActionsTests
{
    /// <summary>
    /// Shared by every session a test creates. NewSession appends to it, and the assertions read it
    /// back.
    /// </summary>
    private readonly List<(InstallMessage Type, object? Text)> messages = new();

    // A session whose host records each message (action data in field 1, others in field 0) and answers it.
    private Session NewSession(Func<InstallMessage, MessageResult> answer, params string[] switches) =>
        new(switches.ToDictionary(key => key, _ => "1"), _ => { }, (type, record) =>
        {
            messages.Add((type, type == InstallMessage.ActionData ? record[1] : record[0]));
            return answer(type);
        });

    [Fact]
    public void SendActionDataSendsThePipePrefixAndTheActionAsNumberWithPercentage()
    {
        NewSession(_ => MessageResult.None).SendActionData(InstallerActionType.Downloading, 42);

        // The assertion fixes Downloading as action 1 and sends the percentage as a number after
        // the pipe prefix.
        Assert.Equal((InstallMessage.ActionData, "TallaVikPipe:{\"Action\":1,\"Percentage\":42}"), Assert.Single(messages));
    }

    [Fact]
    public void IsInstallationCancelledOnCancelAnswerAndOnInstallCanceledException()
    {
        Assert.True(NewSession(_ => MessageResult.Cancel).IsInstallationCancelled());
        Assert.False(NewSession(_ => MessageResult.None).IsInstallationCancelled());
        // A host that throws InstallCanceledException counts as a cancellation, not as an error.
        Assert.True(NewSession(_ => throw new InstallCanceledException()).IsInstallationCancelled());
        // All three sessions share the messages list, so every recorded message must be the
        // cancellation check. Its type is a warning OR'd with 1, the Windows message-box OK/Cancel
        // style that lets the host answer Cancel.
        Assert.All(messages, message => Assert.Equal(
            (InstallMessage.Warning | (InstallMessage)1, SessionExtensions.CancellationCheckMessage), message));
    }

    [Fact]
    public void InstallMainAppInUpdateModeSkipsEverythingAndSucceeds()
    {
        // UPDATEMODE makes the action succeed before it sends anything, even though the host would
        // answer Cancel.
        Assert.Equal(ActionResult.Success, Actions.InstallMainApp(NewSession(_ => MessageResult.Cancel, "UPDATEMODE", "INSTALL")));
        Assert.Empty(messages);
    }

    [Fact]
    public void InstallMainAppReturnsUserExitWhenThePreparingCheckIsCancelled()
    {
        Assert.Equal(ActionResult.UserExit, Actions.InstallMainApp(NewSession(_ => MessageResult.Cancel, "INSTALL")));
        // The first message is the preparing progress, with action 0 and a null percentage. The
        // Cancel answer to the check that follows ends the action with UserExit.
        Assert.Equal("TallaVikPipe:{\"Action\":0,\"Percentage\":null}", messages[0].Text);
    }

    [Fact]
    public void CustomerIdIs43Base64UrlCharacters()
    {
        // GetOrCreateCustomerId reads the registry first, which is not there on Linux, so the hash
        // it stores and returns is taken directly.
        var hash = typeof(CustomerIdGenerator).GetMethod("HashToBase64Url", BindingFlags.NonPublic | BindingFlags.Static)!;

        // 43 characters is the unpadded base64url length of 32 bytes: 256 bits divided by 6 bits
        // per character is 42.7, which rounds up to 43.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", (string)hash.Invoke(null, new object[] { "board-serial" })!);
    }
}
