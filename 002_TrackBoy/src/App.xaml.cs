using System.Windows;

namespace TrackBoy;

/// <summary>
/// The program's start.
/// </summary>
public partial class App : Application
{
}
