/*
 * Lists the unit choices: automatic, arcseconds/seconds, arcminutes/minutes, or degrees/hours.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Forms;

namespace FindOrbGui;

internal enum UnitMode { Automatic, ArcsecondsSeconds, ArcminutesMinutes, DegreesHours }
