using Xamarin.Forms;

namespace MyGarden.Controls
{
    // The forms' entry field; each platform draws it without the native underline.
    public class XEntry : Entry
    {
    }
}
