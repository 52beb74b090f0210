/*
 * Shows a privacy warning with Accept and Decline buttons, which return OK and Cancel. The Load
 * handler fills in the text, keeps the dialog on top and reveals an info tip panel on request.
 */
using System.Drawing;
using System.Windows.Forms;
using SeltaVan.Properties;

namespace SeltaVan
{
    public partial class DeviceAuthorizationForm : Form
    {
        /// <summary>
        /// Stored until Load, because the label controls do not exist before InitializeComponent
        /// runs.
        /// </summary>
        private readonly string dataPrivacyWarning;
        private readonly bool showBalloonTip;

        public DeviceAuthorizationForm(string dataPrivacyWarning, bool showBalloonTip)
        {
            this.dataPrivacyWarning = dataPrivacyWarning;
            this.showBalloonTip = showBalloonTip;
            InitializeComponent();
        }

        private void DeviceAuthorizationForm_Load(object sender, System.EventArgs e)
        {
            Icon = Resources.app;
            TopMost = true;
            labelDataPrivacyWarning.Text = dataPrivacyWarning;
            if (showBalloonTip)
            {
                labelIcon.Font = IconFont.PritaVioIconFont16;
                labelIcon.ForeColor = IconColor.info;
                labelIcon.Text = IconFont.info;

                // The panel stays hidden unless a tip was requested.
                balloonTipPanel.Visible = true;
            }
            CenterToParent();
        }
    }
}
