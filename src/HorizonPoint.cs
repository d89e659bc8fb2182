using System.Text.Json;

namespace FindOrbGui;

/// <summary>One observed terrain-line azimuth/altitude sample and its observing time.</summary>
internal sealed record HorizonPoint(double Azimuth, double Altitude, string Time);
