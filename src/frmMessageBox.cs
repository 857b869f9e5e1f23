using System.Windows.Forms;

namespace ZALREREN
{
    /// <summary>
    /// Окно сообщения и вопроса Да/Нет
    /// </summary>
    public partial class frmMessageBox : Form
    {
        public frmMessageBox()
        {
            InitializeComponent();
        }
    }
}
