/*
 * A named colour-correction profile: brightness, saturation and contrast in percent, temperature
 * in kelvin, and whether correction is on. Its Name is what the profile picker shows.
 */
namespace ObleTix;

internal sealed class Profile(string name, int brightness, int saturation, int temperature, bool enabled, int contrast)
{
    public string Name { get; set; } = name;
    public int Brightness { get; set; } = brightness;
    public int Saturation { get; set; } = saturation;
    public int Temperature { get; set; } = temperature;
    public bool Enabled { get; set; } = enabled;
    public int Contrast { get; set; } = contrast;
    public override string ToString() => Name;
}
