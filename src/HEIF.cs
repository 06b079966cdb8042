/*
 * Decodes HEIC photos through a native heif library and FFmpeg codecs found in the newest
 * versioned folders under Program Files, and saves images as JPEG. Read first runs Initialize,
 * which loads every DLL by full path under a lock. It then decodes the primary image to
 * interleaved RGBA and copies it into a frozen Bgra32 bitmap, freeing the native objects
 * afterwards. Save encodes to a temporary file in the destination folder and only then moves or
 * replaces it into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

static class HeifReader
{
	/// <summary>
	/// The DllImport declarations bind to this name, so Initialize must load the module before any
	/// of them is called.
	/// </summary>
	const string Lib = "heif.dll";
	const CallingConvention C = CallingConvention.Cdecl;
	readonly static object Gate = new object();
	/// <summary>
	/// Set only after every load and the HEVC check succeed, so a failed attempt leaves it false
	/// and the next Read searches again.
	/// </summary>
	static bool ready;

	[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
	static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

	// Picks the newest versioned subfolder of root that contains the file.
	static string Latest(string root, string file) =>
		!Directory.Exists(root) ? null :
		Directory.GetDirectories(root).Where(d =>
			Version.TryParse(Path.GetFileName(d), out _) && File.Exists(Path.Combine(d, file)))
		.OrderByDescending(d => new Version(Path.GetFileName(d))).FirstOrDefault();

	static void LoadNative(string dir, string name)
	{
		// Loading by full path with these flags lets the DLL's own folder supply its dependencies;
		// the module then stays loaded for the process, so the handle is not kept.
		if (LoadLibraryEx(Path.Combine(dir, name), IntPtr.Zero, 0x1100 /* SEARCH_DLL_LOAD_DIR | SEARCH_DEFAULT_DIRS */) == IntPtr.Zero) {
			throw new NotSupportedException("The OneDrive image decoder could not be loaded. Update OneDrive or install the Windows HEIF and HEVC extensions.");
		}
	}

	static void Initialize()
	{
		lock (Gate) {
			if (ready) { return; }
			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			string oneDrive = Path.Combine(programFiles, "Microsoft OneDrive");
			string library = Latest(oneDrive, Lib);
			string ffmpeg = Latest(Path.Combine(oneDrive, "Codecs"), "avcodec-62.dll");
			if (library == null || ffmpeg == null) {
				throw new NotSupportedException("No compatible decoder was found. Install the Windows HEIF and HEVC extensions, then reopen the photo.");
			}
			// Load dependencies explicitly from this version. Relying on the
			// process search path can otherwise preempt OneDrive's codec.
			string[] dependencies = {
				"avutil-60.dll", "swscale-9.dll",
				"avcodec-62.dll", "avformat-62.dll"
			};
			foreach (string dependency in dependencies) {
				LoadNative(ffmpeg, dependency);
			}
			LoadNative(library, Lib);
			if (heif_have_decoder_for_format(1 /* HEIF_COMPRESSION_HEVC */) == 0) {
				throw new NotSupportedException("The installed decoder lacks HEVC support. Install the Windows HEVC extension.");
			}
			ready = true;
		}
	}

	/// <summary>
	/// Returned by value from the native calls; Code 0 means success, and Message points to the
	/// text Check reads.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct Error { public int Code; public int Subcode; public IntPtr Message; }

	[DllImport(Lib, CallingConvention = C)]
	static extern int heif_have_decoder_for_format(int format);
	[DllImport(Lib, CallingConvention = C)] static extern IntPtr heif_context_alloc();
	[DllImport(Lib, CallingConvention = C)] static extern void heif_context_free(IntPtr ctx);
	[DllImport(Lib, CallingConvention = C)] static extern Error heif_context_read_from_file(IntPtr ctx, byte[] path, IntPtr options);
	[DllImport(Lib, CallingConvention = C)] static extern Error heif_context_get_primary_image_handle(IntPtr ctx, out IntPtr handle);
	[DllImport(Lib, CallingConvention = C)] static extern void heif_image_handle_release(IntPtr handle);
	[DllImport(Lib, CallingConvention = C)] static extern int heif_image_handle_get_width(IntPtr handle);
	[DllImport(Lib, CallingConvention = C)] static extern int heif_image_handle_get_height(IntPtr handle);
	[DllImport(Lib, CallingConvention = C)] static extern Error heif_decode_image(IntPtr handle, out IntPtr image, int color, int chroma, IntPtr options);
	[DllImport(Lib, CallingConvention = C)] static extern void heif_image_release(IntPtr image);
	[DllImport(Lib, CallingConvention = C)] static extern int heif_image_get_width(IntPtr image, int channel);
	[DllImport(Lib, CallingConvention = C)] static extern int heif_image_get_height(IntPtr image, int channel);
	[DllImport(Lib, CallingConvention = C)] static extern IntPtr heif_image_get_plane_readonly(IntPtr image, int channel, out int stride);

	static void Check(Error e)
	{
		if (e.Code != 0) { throw new InvalidDataException("HEIC decoder: " + Marshal.PtrToStringAnsi(e.Message)); }
	}

	static void CheckSize(int w, int h)
	{
		// The long cast keeps the product from wrapping: 50000 x 50000 is 2.5 billion, past int
		// range, yet is still rejected here.
		if (w <= 0 || h <= 0 || (long)w * h > 128000000) {
			throw new InvalidDataException("The photo exceeds the viewer’s 128-megapixel limit or has invalid dimensions.");
		}
	}

	internal static BitmapSource Read(string path)
	{
		Initialize();
		IntPtr ctx = heif_context_alloc(), handle = IntPtr.Zero, image = IntPtr.Zero;
		if (ctx == IntPtr.Zero) { throw new OutOfMemoryException(); }
		try {
			// A byte array is passed as raw memory, so the path is UTF-8 encoded with an explicit
			// terminator.
			Check(heif_context_read_from_file(ctx, System.Text.Encoding.UTF8.GetBytes(path + "\0"), IntPtr.Zero));
			Check(heif_context_get_primary_image_handle(ctx, out handle));
			// Checking the handle's size first refuses oversized photos before decoding; the
			// decoded plane is checked again below because the buffer is sized from it.
			CheckSize(heif_image_handle_get_width(handle), heif_image_handle_get_height(handle));
			Check(heif_decode_image(handle, out image, 1 /* HEIF_COLORSPACE_RGB */, 11 /* HEIF_CHROMA_INTERLEAVED_RGBA */, IntPtr.Zero));
			int w = heif_image_get_width(image, 10 /* HEIF_CHANNEL_INTERLEAVED */), h = heif_image_get_height(image, 10);
			CheckSize(w, h);
			int stride;
			IntPtr data = heif_image_get_plane_readonly(image, 10, out stride);
			int row = w * 4;
			if (data == IntPtr.Zero || stride < row) { throw new InvalidDataException("The decoder returned an incomplete image."); }
			byte[] pixels = new byte[checked(row * h)];
			// Rows are copied one at a time because the stride can exceed w * 4; for w = 3 a row
			// holds 12 bytes while the stride might be 16, and only the first 12 are kept.
			for (int y = 0; y < h; y++) {
				Marshal.Copy(IntPtr.Add(data, checked(y * stride)), pixels, y * row, row);
			}
			// Swapping bytes 0 and 2 turns RGBA into the BGRA order Bgra32 expects.
			for (int p = 0; p < pixels.Length; p += 4) {
				byte red = pixels[p];
				pixels[p] = pixels[p + 2];
				pixels[p + 2] = red;
			}
			BitmapSource source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, row);
			source.Freeze();
			return source;
		} finally {
			// Released in reverse order of acquisition; pointers still zero were never obtained.
			if (image != IntPtr.Zero) { heif_image_release(image); }
			if (handle != IntPtr.Zero) { heif_image_handle_release(handle); }
			heif_context_free(ctx);
		}
	}
}

// Saves JPEG without disturbing an existing copy until encoding has succeeded.
static class JpegExport
{
	static void Encode(BitmapSource source, Stream output)
	{
		var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
		int w = source.PixelWidth, h = source.PixelHeight, stride = checked(w * 4);
		byte[] pixels = new byte[checked(stride * h)];
		converted.CopyPixels(pixels, stride, 0);
		for (int p = 0; p < pixels.Length; p += 4) {
			// Premultiplied colour is c * a / 255, so adding 255 - a blends onto white: alpha 0
			// gives 0 + 255, and red 200 at alpha 128 is stored near 100 and becomes about 227.
			int missing = 255 - pixels[p + 3];
			for (int c = 0; c < 3; c++) {
				pixels[p + c] = (byte)Math.Min(255, pixels[p + c] + missing);
			}
		}
		// Premultiplied pixels are flattened onto white before dropping alpha.
		var flattened = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
			PixelFormats.Bgr32, null, pixels, stride);
		var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
		encoder.Frames.Add(BitmapFrame.Create(flattened));
		encoder.Save(output);
	}

	internal static string Save(BitmapSource image, string destination,
	                            bool numberDuplicates, bool replace)
	{
		string folder = Path.GetDirectoryName(destination);
		// The temp file sits in the destination folder so the move stays on one volume, and
		// CreateNew fails rather than overwrite a clashing name.
		string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
		try {
			using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				Encode(image, file);
			}
			if (replace && File.Exists(destination)) { File.Replace(temp, destination, null); return destination; }
			string name = Path.GetFileNameWithoutExtension(destination);
			string final = destination;
			// Each clash tries the next name, such as photo.jpg, then photo (2).jpg and photo
			// (3).jpg; numbered names always end in .jpg.
			for (int suffix = 2; ; suffix++) {
				try { File.Move(temp, final); return final; }
				catch (IOException) {
					// Rethrown when numbering is off or the target does not exist, so other IO
					// failures are not retried forever.
					if (!numberDuplicates || (!File.Exists(final) && !Directory.Exists(final))) { throw; }
					final = Path.Combine(folder, name + " (" + suffix + ").jpg");
				}
			}
		} finally {
			// After a successful move or replace the temp file is gone, so this removes it only
			// when encoding or placing failed.
			if (File.Exists(temp)) { File.Delete(temp); }
		}
	}
}
