using System.Windows.Input;

namespace Thirai.Views;

/// <summary>A screen that lives in the shell.</summary>
public interface IPage
{
    /// <summary>Called whenever the page becomes the one on screen.</summary>
    void OnShown()
    {
    }

    /// <summary>Called when the page is replaced. Stop timers and transient playback here.</summary>
    void OnHidden()
    {
    }

    /// <summary>Handle a remote key. Return true when the key has been spent.</summary>
    bool HandleKey(KeyEventArgs e) => false;
}
