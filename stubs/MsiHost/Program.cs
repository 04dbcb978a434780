// Stands in for msiexec running a custom action (the host's part):
//   MsiHost <InstallMainApp|NotifyUninstall> [KEY=VALUE ...]
// builds a session with the KEY=VALUE pairs as its custom action data, runs the action, and prints
// each session log line and message and the action result. Messages are answered with no cancel.
using TallaVik.Antivirus.Installer1.CustomActions;
using WixToolset.Dtf.WindowsInstaller;

var customActionData = args.Skip(1)
    .Select(arg => arg.Split('=', 2))
    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);

var session = new Session(
    customActionData,
    line => Console.WriteLine($"LOG {line}"),
    (type, record) =>
    {
        // Action data carries its text in field 1, other messages in field 0 (the template).
        Console.WriteLine($"MESSAGE 0x{(int)type:X8} {(type == InstallMessage.ActionData ? record[1] : record[0])}");
        return MessageResult.None;
    });

var result = args[0] switch
{
    nameof(CustomActions.InstallMainApp) => CustomActions.InstallMainApp(session),
    nameof(CustomActions.NotifyUninstall) => CustomActions.NotifyUninstall(session),
    _ => throw new ArgumentException($"Unknown custom action: {args[0]}"),
};

Console.WriteLine($"RESULT {result}");
