using System.Windows.Forms;

namespace RfidServiceControl
{
    // First pass: the control window comes with the ServiceCore work.
    public class frmMain : Form
    {
    }
}
