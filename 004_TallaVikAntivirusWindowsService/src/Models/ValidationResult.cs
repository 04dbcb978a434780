/*
 * A small immutable result for a check: a success flag plus a reason string.
 */
namespace TallaVik.Antivirus.WindowsService.Models;

public readonly record struct ValidationResult(bool IsValid, string Reason)
{
    public static ValidationResult Valid() => new(true, "ok");
    public static ValidationResult Invalid(string reason) => new(false, reason);
}
