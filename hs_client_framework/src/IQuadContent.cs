using System.Windows.Controls;

namespace hs_client_framework
{
    /// <summary>
    /// Main object of a plug-in. The client creates it by reflection, hands it its data and the
    /// canvas it draws on, and forwards configuration state, broadcasts and aborts to it.
    /// </summary>
    public interface IQuadContent
    {
        int _id { get; }
        string _title { get; set; }
        void init(int id, string title);
        void onDesignData(byte[] _data);
        void onProjectData(byte[] _data);
        void onUserDefData(byte[] _data);
        void run(Canvas _display);
        void show(int _position);
        void clear();
        void onAbortAction();
        void onHaltPlugin();
        void onSetConfigState(bool _state);
        void onBroadcast(string _key, string _value);
    }
}
