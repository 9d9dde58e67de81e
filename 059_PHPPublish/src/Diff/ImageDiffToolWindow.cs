/*
 * Hosts image comparisons as Visual Studio tool window panes, giving each one a new instance id so
 * several can be open at once. CreateToolWindow gets a pane from the package for the next id, then
 * sets its caption and view model. It also records the pane in a static list, and OnClose removes
 * the pane from that list. CloseAllToolWindows closes the frame of every recorded pane.
 */
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PHP.Publish.GUI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace PHP.Publish.Diff {
  [ExcludeFromCodeCoverage]
  [Guid("B29BA280-1337-4E8C-9C77-FD6BC7E4F838")]
  internal class ImageDiffToolWindow : ToolWindowPane {
    /// <summary>
    /// Incremented before each lookup, so the first window gets id 1 and ids are not reused.
    /// </summary>
    static int _curToolWindowID = 0;
    static List<ImageDiffToolWindow> _createdWindows = new List<ImageDiffToolWindow>();

    public ImageDiffToolWindow() : base(null) {
      ImageDiffControl c = new ImageDiffControl();
      Content = c;
    }

    protected override void OnClose() {
      try {
        _createdWindows.Remove(this);
      } catch (Exception) {
      }
      base.OnClose();
    }

    public void Show() {
      if (this.Frame != null) {
        ErrorHandler.ThrowOnFailure(((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)Frame).Show());
      }
    }

    public static void CloseAllToolWindows() {
      // Loops over a copy, so entries that OnClose removes do not disturb the iteration.
      foreach (ImageDiffToolWindow w in _createdWindows.ToArray()) {
        var frame = ((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)w.Frame);
        if (frame != null)
          frame.CloseFrame(0x10100u);
      }
    }

    public static ImageDiffToolWindow CreateToolWindow(ObservableObject viewModel, string caption) {
      _curToolWindowID++;
      // Passing true asks the package to create the pane if none exists for this id.
      var window = PhpPublishPackage.Instance.FindToolWindow(typeof(ImageDiffToolWindow), _curToolWindowID, true);
      if (window != null) {
        var diffTW = (window as ImageDiffToolWindow);
        diffTW.Caption = caption;
        (diffTW.Content as ImageDiffControl).DataContext = viewModel;
        _createdWindows.Add(diffTW);
        return diffTW;
      }
      return null;
    }
  }
}
