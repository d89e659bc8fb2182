using System.Text.Json;

namespace FindOrbGui;

/// <summary>One object azimuth/altitude sample and its time.</summary>
internal sealed record HorizonPoint(double Azimuth, double Altitude, string Time);
