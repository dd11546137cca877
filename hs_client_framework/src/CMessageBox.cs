using System.Windows.Controls;

namespace hs_client_framework
{
    /// <summary>The message box shared by the plug-ins; hide takes it off its canvas.</summary>
    public class CMessageBox : Canvas
    {
        private static CMessageBox myItem;

        public static CMessageBox _item
        {
            get { return myItem ?? (myItem = new CMessageBox()); }
        }

        public void hide()
        {
            CUi.remove(this);
        }
    }
}
