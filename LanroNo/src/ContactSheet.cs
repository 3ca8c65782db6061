/*
 * Decodes each JPEG frame, lays the frames on a white grid in input order with each caption drawn
 * in a strip above its image, and re-encodes the grid as a quality-85 JPEG. All cells share one
 * width and one height.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace LanroNo;

/// <summary>
/// Tiles page captures into one JPEG image, with each capture's caption burned in above it.
/// </summary>
static class ContactSheet
{
    const int MaxWidth = 2048;
    const int CaptionHeight = 28;

    public static byte[] Compose(IReadOnlyList<(string Caption, byte[] Jpeg)> frames)
    {
        var images = frames.Select(f => Image.FromStream(new MemoryStream(f.Jpeg))).ToList();
        try
        {
            // One or two frames sit side by side, three or four go in a 2×2 grid, and five or more
            // go three across. For example, 5 frames give 3 columns and (5+2)/3 = 2 rows.
            var columns = frames.Count <= 2 ? frames.Count : frames.Count <= 4 ? 2 : 3;
            var rows = (frames.Count + columns - 1) / columns;
            // The cap keeps the sheet at most 2048 pixels wide, so with 3 columns a cell is at
            // most 682 wide.
            var cellWidth = Math.Min(images.Max(i => i.Width), MaxWidth / columns);
            // The tallest frame, once scaled to the cell width, sets the row height so that every
            // frame fits.
            var cellHeight = (int)Math.Round(images.Max(i => (double)i.Height * cellWidth / i.Width));

            using var sheet = new Bitmap(columns * cellWidth, rows * (cellHeight + CaptionHeight));
            using (var g = Graphics.FromImage(sheet))
            using (var font = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                for (var i = 0; i < images.Count; i++)
                {
                    var x = (i % columns) * cellWidth;
                    var y = (i / columns) * (cellHeight + CaptionHeight);
                    g.DrawString(frames[i].Caption, font, Brushes.Black, x + 6, y + 5);
                    // Each frame keeps its aspect ratio at the cell width, so a shorter frame
                    // leaves white space below it.
                    var h = (int)Math.Round((double)images[i].Height * cellWidth / images[i].Width);
                    g.DrawImage(images[i], x, y + CaptionHeight, cellWidth, h);
                    g.DrawRectangle(Pens.DimGray, x, y + CaptionHeight, cellWidth - 1, h - 1);
                }
            }

            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
            using var ms = new MemoryStream();
            sheet.Save(ms, jpeg, parameters);
            return ms.ToArray();
        }
        finally
        {
            // This runs even if composing or encoding throws, so the decoded images are still
            // released.
            foreach (var image in images) image.Dispose();
        }
    }
}
