using System.Drawing.Imaging;

namespace CrimeAndPunishmentLauncher;

/// <summary>Brand art embedded in the build as &lt;name&gt;.png. No art ships yet, so Load
/// gives null and the window draws its text wordmark instead.</summary>
internal static class BrandImages
{
	public static Image? Load(string name)
	{
		using var stream = typeof(BrandImages).Assembly.GetManifestResourceStream(name + ".png");
		if (stream == null) return null;
		using var image = Image.FromStream(stream);
		return new Bitmap(image);
	}

	public static void Draw(Graphics g, Image image, Rectangle rect, float opacity)
	{
		using var attributes = new ImageAttributes();
		attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		g.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
	}
}
