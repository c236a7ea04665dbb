/*
 * Declares three class-resolution outcomes with fixed integer values zero through two.
 */
namespace TaldeZa
{
    public enum ClassResolution
    {
        Loaded = 0,
        Deferred = 1,
        NotFound = 2
    }
}
