using Evralix.Capture.Desktop;

namespace Evralix.Capture.Screen;

public interface IWindowFactsSource
{
    WindowFacts Read(WindowInfo window);
    IReadOnlyList<string> RunningProcessNames();
    uint Affinity(nint hwnd);
}
