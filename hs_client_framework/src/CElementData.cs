using System.Globalization;
using System.Xml;

namespace hs_client_framework
{
    /// <summary>
    /// Design data of one control, read from the attributes of the design element the reader is
    /// on: x, y, width, height (pixels in the parent), text ("#id" keys are translated), icon (name
    /// of an icon in the icon archives), color (text colour), background (fill colour), font_size.
    /// Colours are "#RRGGBB", "#AARRGGBB" or a colour name. Child elements are passed over; the
    /// reader is left on the element's end, so the caller's loop goes on with the next element.
    /// </summary>
    public class CElementData
    {
        public int x;
        public int y;
        public int width;
        public int height;
        public string text;
        public string icon;
        public string color;
        public string background;
        public double fontSize;

        public CElementData(XmlReader _xml)
        {
            x = intAttribute(_xml, "x", 0);
            y = intAttribute(_xml, "y", 0);
            width = intAttribute(_xml, "width", 0);
            height = intAttribute(_xml, "height", 0);
            text = _xml.GetAttribute("text");
            icon = _xml.GetAttribute("icon");
            color = _xml.GetAttribute("color");
            background = _xml.GetAttribute("background");
            fontSize = intAttribute(_xml, "font_size", 16);
        }

        protected void skipChildren(XmlReader _xml)
        {
            if (_xml.IsEmptyElement) return;
            int depth = _xml.Depth;
            while (_xml.Read() && !(_xml.NodeType == XmlNodeType.EndElement && _xml.Depth == depth)) { }
        }

        protected static int intAttribute(XmlReader _xml, string _name, int _default)
        {
            int value;
            return int.TryParse(_xml.GetAttribute(_name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : _default;
        }
    }

    public class CButtonData : CElementData
    {
        public CButtonData(XmlReader _xml) : base(_xml) { skipChildren(_xml); }
    }

    /// <summary>Adds align: left (default), center or right.</summary>
    public class CTextData : CElementData
    {
        public string align;

        public CTextData(XmlReader _xml) : base(_xml)
        {
            align = _xml.GetAttribute("align");
            skipChildren(_xml);
        }
    }

    /// <summary>
    /// The popup box: width and height give its size (it is centred in the popup), text its
    /// title, shown in a strip at the top; background and icon fill the box.
    /// </summary>
    public class CAlphaPopupHeaderData : CElementData
    {
        public CAlphaPopupHeaderData(XmlReader _xml) : base(_xml) { skipChildren(_xml); }
    }

    /// <summary>
    /// An input field in the popup box: text is its label (left 40% of the width), the input box
    /// takes the rest; password="true" hides the typed characters.
    /// </summary>
    public class CAlphaPopupFieldData : CElementData
    {
        public bool password;

        public CAlphaPopupFieldData(XmlReader _xml) : base(_xml)
        {
            password = _xml.GetAttribute("password") == "true";
            skipChildren(_xml);
        }
    }

    /// <summary>
    /// A click area in the popup box: a click hands key (an int) to the popup's onKeyUp;
    /// icon_sec is shown instead of icon while the area's second state is on.
    /// </summary>
    public class CPopupClickAreaData : CElementData
    {
        public int key;
        public string iconSec;

        public CPopupClickAreaData(XmlReader _xml) : base(_xml)
        {
            key = intAttribute(_xml, "key", 0);
            iconSec = _xml.GetAttribute("icon_sec");
            skipChildren(_xml);
        }
    }
}
