/*
 * Builds the 5x5 full-screen colour effect from the four sliders. The Magnification API multiplies
 * the row vector (r, g, b, a, 1) by the matrix, so row i holds what input channel i gives each
 * output channel and row 4 holds the offsets. Saturation mixes each channel with the luminance-
 * weighted grey, temperature scales the channels by the white point of that kelvin value relative
 * to 6500 K, brightness scales, and contrast stretches around mid-grey. 100, 100, 6500, 100 gives
 * the identity.
 */
using System;

namespace ObleTix;

internal static class Colors
{
    static readonly float[] Luminance = [0.2126f, 0.7152f, 0.0722f];

    public static ColorMatrix Create(int brightness, int saturation, int temperature, int contrast)
    {
        float s = saturation / 100f, c = contrast / 100f, b = brightness / 100f;
        float[] white = WhitePoint(temperature), neutral = WhitePoint(6500);
        float[] values = new float[25];
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                values[row * 5 + column] = ((1 - s) * Luminance[row] + (row == column ? s : 0)) * white[column] / neutral[column] * b * c;
        for (int column = 0; column < 3; column++) values[20 + column] = 0.5f * (1 - c);
        values[18] = 1; values[24] = 1;
        return new ColorMatrix { Values = values };
    }

    /// <summary>
    /// The red, green and blue of a black body at this temperature, on a 0-255 scale, from the
    /// usual curve fit for 1000-40000 K.
    /// </summary>
    static float[] WhitePoint(int kelvin)
    {
        double t = kelvin / 100.0;
        double red = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
        double green = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
        double blue = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        return [(float)Math.Min(255, red), (float)Math.Min(255, green), (float)Math.Min(255, blue)];
    }
}
