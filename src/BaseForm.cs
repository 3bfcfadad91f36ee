using System.Windows.Forms;

namespace lornetec.HisInfoPostNet2
{
    /// <summary>
    /// Base of the library's page dialogs; it adds nothing to Form.
    /// </summary>
    public class BaseForm : Form
    {
    }
}
