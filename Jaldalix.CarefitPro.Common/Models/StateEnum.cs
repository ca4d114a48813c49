namespace Jaldalix.CarefitPro.Common.Models
{
    /// <summary>
    /// State shown by a widget of the commissioning form.
    /// </summary>
    public enum StateEnum
    {
        Undefined,
        NotStarted,
        InProgress,
        Ok,
        Success,
        Warning,
        Error,
        Failure,
        NotSupported,
        Incompatible
    }
}
