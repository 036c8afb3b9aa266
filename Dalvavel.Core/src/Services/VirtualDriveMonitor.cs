/*
 * Declares two small enums whose values follow declaration order from zero.
 */
namespace Dalvavel.Core.Services
{
    public enum DriveBacking { Physical, Virtual, Unknown, Local, Usb, NoDevice }

    public enum WeatherKind { Clear, PartlyCloudy, Cloudy, Fog, Rain, Snow, Thunder }
}
