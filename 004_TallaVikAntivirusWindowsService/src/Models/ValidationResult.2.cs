/*
 * Immutable pass or fail outcome with a reason; Valid always carries "ok", and Invalid carries the
 * caller's text.
 */
namespace TallaVik.Antivirus.WindowsService.Models
{
    public readonly record struct ValidationResult(bool IsValid, string Reason)
    {
        public static ValidationResult Valid()
            => new(true, "ok");

        public static ValidationResult Invalid(string reason)
            => new(false, reason);
    }
}
