using System.Windows.Forms;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// The page's flat button, drawn from its background image.
    /// </summary>
    public class MyButton : Button
    {
        /// <summary>
        /// Set by the designer on both buttons of the page.
        /// </summary>
        public bool EnabledSet { get; set; }
    }
}
