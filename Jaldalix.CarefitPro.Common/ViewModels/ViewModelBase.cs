using Jaldalix.CarefitPro.Common.Services;

namespace Jaldalix.CarefitPro.Common.ViewModels
{
    public abstract class ViewModelBase : GalaSoft.MvvmLight.ViewModelBase
    {
        protected readonly DeviceService DeviceService;

        protected ViewModelBase(DeviceService deviceService)
        {
            this.DeviceService = deviceService;
            // Taken from the assembly containing this class, so every derived view model reports
            // the shared library's version, not the app's.
            Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
        }

        public string Version { get; private set; }
    }
}
