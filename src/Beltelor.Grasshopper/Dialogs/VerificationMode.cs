/*
 * Two verification modes, Live and Oracle, and no others.
 */
namespace Beltelor.Grasshopper.Dialogs
{
    public enum VerificationMode
    {
        Live,
        Oracle
    }
}
