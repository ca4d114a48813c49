/*
 * Registers the main, Wi-Fi and device connection view models and the device service with
 * SimpleIoc, which fills constructor parameters such as MainViewModel's from these registrations,
 * and exposes the view models as properties.
 */
using CommonServiceLocator;
using Jaldalix.CarefitPro.Common.Services;
using Jaldalix.CarefitPro.Common.ViewModels;
using GalaSoft.MvvmLight.Ioc;


namespace Jaldalix.CarefitPro.Commissioning.UI.ViewModels
{
    public class ViewModelLocator
    {

        public ViewModelLocator()
        {
          ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
          SimpleIoc.Default.Register<MainViewModel>();
          SimpleIoc.Default.Register<DeviceService>();
          SimpleIoc.Default.Register<WlanViewModel>();
          SimpleIoc.Default.Register<DeviceConnectionViewModel>();
        }

        /// <summary>
        /// SimpleIoc returns its single default instance on every get, so all readers share one
        /// MainViewModel.
        /// </summary>
        public MainViewModel MainViewModel => ServiceLocator.Current.GetInstance<MainViewModel>();

        public WlanViewModel WlanViewModel => ServiceLocator.Current.GetInstance<WlanViewModel>();

        public DeviceConnectionViewModel DeviceConnectionViewModel => ServiceLocator.Current.GetInstance<DeviceConnectionViewModel>();

    }
}
