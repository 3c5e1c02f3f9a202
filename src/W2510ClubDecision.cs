/*
 * Three-state choice with explicit values, where the default zero means Unresolved.
 */
namespace SchiesssportManagerW
{
    internal enum W2510ClubDecision
    {
        Unresolved = 0,
        Keep = 1,
        Apply = 2
    }
}
