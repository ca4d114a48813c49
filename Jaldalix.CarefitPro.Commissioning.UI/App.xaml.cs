using Jaldalix.CarefitPro.Common;

namespace Jaldalix.CarefitPro.Commissioning.UI
{
    /// <summary>
    /// The program's start; the name is also the single-instance mutex name.
    /// </summary>
    public partial class App : AppBase
    {
        public App() : base("Jaldalix.CarefitPro.Commissioning.UI")
        {
        }
    }
}
