using System;
using System.Windows.Forms;

namespace ZALREREN
{
    /// <summary>
    /// Окно ввода пароля к файлу сертификата
    /// </summary>
    public partial class frmInputBox : Form
    {
        /// <summary>
        /// Введённый пароль; заполняется при закрытии окна кнопкой OK
        /// </summary>
        public string txtPass = "";

        public frmInputBox()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            txtPass = txtPassword.Text;
        }
    }
}
