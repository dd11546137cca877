namespace ENetClient.Visualisation
{
    /// <summary>
    /// Base of the objects that WebBrowser registers on the page; their public methods are what
    /// the page can call.
    /// </summary>
    public abstract class AbstractWebGUIInterface
    {
    }
}
