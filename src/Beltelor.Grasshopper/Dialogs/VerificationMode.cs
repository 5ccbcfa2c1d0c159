using Eto.Drawing;
using Eto.Forms;

namespace Beltelor.Grasshopper.Dialogs
{
    public enum VerificationMode
    {
        Live,
        Oracle
    }
}
