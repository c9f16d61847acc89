// Stand-in: Mono's System.Windows.Forms has no Control.DeviceDpi (.NET 4.7+); this extension
// property answers it from the control's graphics resolution.
namespace LogiOn;

internal static class MonoControlDpi
{
    extension(Control control)
    {
        public int DeviceDpi
        {
            get
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(graphics.DpiX);
            }
        }
    }
}
