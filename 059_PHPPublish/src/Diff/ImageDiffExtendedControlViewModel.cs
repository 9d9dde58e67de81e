/*
 * Holds the file paths, captions and metadata of two images for a side-by-side comparison. Each
 * image's metadata is read once in the constructor through ImageUtils.GetImageInfo. Each color
 * property compares one metadata field between the left and right image. It yields a white brush
 * when the values match and a pale violet red brush when they differ, so a view can highlight
 * mismatches.
 */
using PHP.Publish.Diff.Images;
using PHP.Publish.GUI;
using System;
using System.Windows;
using System.Windows.Media;

namespace PHP.Publish.Diff {
  internal class ImageDiffExtendedControlViewModel : ObservableObject {
    public string LeftLabel { get; set; }
    public string RightLabel { get; set; }
    public string LeftImage { get; set; }
    public string RightImage { get; set; }
    public ImageInfo LeftImageInfo { get; }
    public ImageInfo RightImageInfo { get; }

    public Brush WidthColor => GetDiffColor(() => LeftImageInfo.Width == RightImageInfo.Width);
    public Brush HeightColor => GetDiffColor(() => LeftImageInfo.Height == RightImageInfo.Height);
    public Brush DpiXColor => GetDiffColor(() => LeftImageInfo.DpiX == RightImageInfo.DpiX);
    public Brush DpiYColor => GetDiffColor(() => LeftImageInfo.DpiY == RightImageInfo.DpiY);
    public Brush ImageFormatColor => GetDiffColor(() => LeftImageInfo.ImageFormat == RightImageInfo.ImageFormat);
    public Brush FormatColor => GetDiffColor(() => LeftImageInfo.Format == RightImageInfo.Format);
    public Brush SizeColor => GetDiffColor(() => LeftImageInfo.Size == RightImageInfo.Size);
    public Brush DepthColor => GetDiffColor(() => LeftImageInfo.Depth == RightImageInfo.Depth);

    public int PropertiesItemWidth => 75;

    /// <summary>
    /// The comparison runs on every read and builds a new brush each time. For example, widths 800
    /// and 640 give pale violet red.
    /// </summary>
    private Brush GetDiffColor(Func<bool> check) =>
      new SolidColorBrush(check() ? Colors.White : Colors.PaleVioletRed);


    public ImageDiffExtendedControlViewModel(string leftFile, string rightFile, string leftLabel, string rightLabel) {
      LeftLabel = leftLabel;
      RightLabel = rightLabel;
      LeftImage = leftFile;
      RightImage = rightFile;
      // The color properties read both info objects without null checks, so they rely on these
      // assignments succeeding.
      LeftImageInfo = ImageUtils.GetImageInfo(leftFile);
      RightImageInfo = ImageUtils.GetImageInfo(rightFile);
    }
  }
}
