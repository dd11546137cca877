using System;
using System.Windows.Controls;

namespace hs_client_framework.UI.Module
{
    /// <summary>A button that starts a plug-in's setup; the client also calls its action directly.</summary>
    public class CConfigButton : CButton
    {
        private Action action;

        public CConfigButton(CButtonData _data, Canvas _parent, Action _action) : base(_data)
        {
            action = _action;
            run(_parent, () => action());
        }
    }
}
