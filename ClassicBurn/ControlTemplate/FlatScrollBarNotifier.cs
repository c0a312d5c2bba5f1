/*
 * Contract pairing an auto-hide setter with a ModeChanged event that carries the flag.
 */
namespace ClassicQuaneMex.ControlTemplate
{
    public delegate void ModeChanged(bool autoHide);
    public interface FlatScrollBarNotifier
    {
        event ModeChanged ModeChanged;
        void SetMode(bool autoHide);
    }
}
