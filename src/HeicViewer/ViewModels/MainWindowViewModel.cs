/*
 * Loads one picture at a time and exposes everything the main window binds to: panel visibility,
 * button states, window title and the pan, zoom and rotate transform values. Setting
 * CurrentFileFullPath rescans the containing folder when the folder changes, and that scan feeds
 * previous/next navigation. UpdateCurrentFile sets the path first, sends a usage event, then
 * starts a cancellable background decode. The decode goes through Magick.NET, a GDI bitmap handle
 * and a WPF BitmapSource. Assigning the decoded image resets rotation, zoom and pan, so every
 * picture opens unrotated at 100% and centred.
 */
using HeicViewer.Utils;
using ImageMagick;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace HeicViewer.ViewModels
{
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Full path of the picture being shown; an empty string after ClearCurrentFile.
        /// </summary>
        private string _currentFileFullPath;
        private string _currentFileFolder;
        private BitmapSource _currentFileImage = null;
        /// <summary>
        /// Full paths of the visible, supported image files in the current folder, in the order
        /// DirectoryInfo.GetFiles returned them; null when there is no folder or the folder holds
        /// no supported file.
        /// </summary>
        private List<string> _fileListInCurrentFolder;
        public bool ImageOpended = false;

        /// <summary>
        /// Source for the decode in flight, so that starting a new load can cancel the previous
        /// one.
        /// </summary>
        private CancellationTokenSource imageviewCts = null;

        private bool _zoomInBtnEnabled;
        private bool _zoomOutBtnEnabled;
        private bool _deleteBtnEnabled;
        private bool _rotateLeftBtnEnabled;
        private bool _rotateRightBtnEnabled;
        private Visibility _openImageViewVisibility;
        private Visibility _viewImageViewVisibility;
        private Visibility _gotoLeftBtnImageVisibility;
        private Visibility _gotoRightBtnImageVisibility;
        private bool _hasPreviousImage;
        private bool _hasNextImage;
        private bool _isGetingFileImage;

        /// <summary>
        /// Start on the open-file panel with both navigation arrows hidden.
        /// </summary>
        public MainWindowViewModel()
        {
            OpenImageViewVisibility = Visibility.Visible;
            ViewImageViewVisibility = Visibility.Collapsed;
            GotoLeftBtnImageVisibility = Visibility.Collapsed;
            GotoRightBtnImageVisibility = Visibility.Collapsed;
        }

        public Visibility OpenImageViewVisibility
        {
            get => _openImageViewVisibility;
            set => SetProperty(ref _openImageViewVisibility, value);
        }

        public Visibility ViewImageViewVisibility
        {
            get => _viewImageViewVisibility;
            set => SetProperty(ref _viewImageViewVisibility, value);
        }

        public Visibility GotoLeftBtnImageVisibility
        {
            get => _gotoLeftBtnImageVisibility;
            set => SetProperty(ref _gotoLeftBtnImageVisibility, value);
        }

        public Visibility GotoRightBtnImageVisibility
        {
            get => _gotoRightBtnImageVisibility;
            set => SetProperty(ref _gotoRightBtnImageVisibility, value);
        }

        public bool ZoomInBtnEnabled
        {
            get => _zoomInBtnEnabled;
            set => SetProperty(ref _zoomInBtnEnabled, value);
        }

        public bool ZoomOutBtnEnabled
        {
            get => _zoomOutBtnEnabled;
            set => SetProperty(ref _zoomOutBtnEnabled, value);
        }

        public bool DeleteBtnEnabled
        {
            get => _deleteBtnEnabled;
            set => SetProperty(ref _deleteBtnEnabled, value);
        }

        public bool RotateLeftBtnEnabled
        {
            get => _rotateLeftBtnEnabled;
            set => SetProperty(ref _rotateLeftBtnEnabled, value);
        }

        public bool RotateRigtBtnEnabled
        {
            get => _rotateRightBtnEnabled;
            set => SetProperty(ref _rotateRightBtnEnabled, value);
        }

        public bool HasPreviousImage
        {
            get => _hasPreviousImage;
            set => SetProperty(ref _hasPreviousImage, value);
        }

        public bool HasNextImage
        {
            get => _hasNextImage;
            set => SetProperty(ref _hasNextImage, value);
        }

        public bool IsGetingFileImage
        {
            get => _isGetingFileImage;
            set => SetProperty(ref _isGetingFileImage, value);
        }

        /// <summary>
        /// Before the first image is assigned ZoomScale is still 0, so 0 is treated like 1.0 and no
        /// percentage is shown; a scale of 1.5 is shown as a whole-number percentage, about 150%.
        /// </summary>
        public string WindowsTitle
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CurrentFileName))
                {
                    return string.Format("{0}", "HEIC Image Viewer");
                }
                else
                {

                    if (ZoomScale == 1.0 || ZoomScale == 0)
                    {
                        return string.Format("{0} - {1}", "HEIC Image Viewer", CurrentFileName);
                    }
                    else
                    {
                        return string.Format("{0} - {1}  {2:P0}", "HEIC Image Viewer", CurrentFileName, ZoomScale);
                    }

                }
            }
        }

        /// <summary>
        /// Only the name and extension are returned, taken from FileInfo; a null or blank path
        /// gives an empty string.
        /// </summary>
        public string CurrentFileName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentFileFullPath))
                {
                    return "";
                }

                FileInfo fileInfo = new FileInfo(_currentFileFullPath);
                if (fileInfo == null || string.IsNullOrWhiteSpace(fileInfo.Name))
                {
                    return "";
                }
                return fileInfo.Name;
            }
        }

        /// <summary>
        /// Runs in this order even when the value is null, as doGetFileImage and ClearCurrentFile
        /// assign it: transforms reset, the view panel is shown and the delete and rotate buttons
        /// are enabled.
        /// </summary>
        public BitmapSource CurrentFileImage
        {
            get { return _currentFileImage; }
            set
            {
                RoateAngle = 0;
                ZoomScale = 1;
                TranslateTransformX = 0;
                TranslateTransformY = 0;
                SetProperty(ref _currentFileImage, value);
                OpenImageViewVisibility = Visibility.Collapsed;
                ViewImageViewVisibility = Visibility.Visible;
                DeleteBtnEnabled = true;
                RotateLeftBtnEnabled = true;
                RotateRigtBtnEnabled = true;
                ImageOpended = true;
            }
        }


        /// <summary>
        /// Raises the two derived properties by hand because they have no setters of their own,
        /// then lets UpdateCurrentFolder rescan the folder if it changed.
        /// </summary>
        public string CurrentFileFullPath
        {
            get { return _currentFileFullPath; }
            set
            {
                SetProperty(ref _currentFileFullPath, value);
                OnPropertyChanged("CurrentFileName");
                OnPropertyChanged("WindowsTitle");
                UpdateCurrentFolder();
            }
        }

        Size _imageViewerSize;
        public Size ImageViewerSize
        {
            get { return _imageViewerSize; }
            set
            {
                // The old size is captured before SetProperty overwrites it, because the scale
                // centre is rescaled by the ratio between the new size and the old one.
                var oldSize = _imageViewerSize;
                SetProperty(ref _imageViewerSize, value);

                UpdateRotateTransformImageCenterXY();
                UpdateScaleTransformImageCenterXY(oldSize, value);
            }
        }

        /// <summary>
        /// The rotation pivot is the centre of the viewer shifted by the current pan, so a rotated
        /// image still turns about its own middle; width 800 with TranslateTransformX 50 gives a
        /// centre X of 450.
        /// </summary>
        private void UpdateRotateTransformImageCenterXY()
        {
            RotateTransformImageCenterX = ImageViewerSize.Width / 2 + TranslateTransformX;
            RotateTransformImageCenterY = ImageViewerSize.Height / 2 + TranslateTransformY;
        }

        /// <summary>
        /// Keeps the zoom centre at the same relative spot when the viewer resizes: a centre X of
        /// 400 with the width going from 800 to 1000 becomes 500. A side whose old or new size is
        /// zero is left alone, which avoids dividing by zero on the first layout.
        /// </summary>
        private void UpdateScaleTransformImageCenterXY(Size oldSize, Size newSize)
        {
            if (oldSize.Width > 0 && newSize.Width > 0)
            {
                double oldScaleTransformImageCenterX = ScaleTransformImageCenterX;
                double newScaleTransformImageCenterX = oldScaleTransformImageCenterX * (newSize.Width / oldSize.Width);
                ScaleTransformImageCenterX = newScaleTransformImageCenterX;
            }

            if (oldSize.Height > 0 && newSize.Height > 0)
            {
                double oldScaleTransformImageCenterY = ScaleTransformImageCenterY;
                double newScaleTransformImageCenterY = oldScaleTransformImageCenterY * (newSize.Height / oldSize.Height);
                ScaleTransformImageCenterY = newScaleTransformImageCenterY;
            }
        }

        double _rotateAngle;
        public double RoateAngle
        {
            get { return _rotateAngle; }
            set
            {
                SetProperty(ref _rotateAngle, value);
            }
        }

        double _zoomScale;
        public double ZoomScale
        {
            get { return _zoomScale; }
            set
            {
                SetProperty(ref _zoomScale, value);
                UpdateZoomBtnStatus();
                OnPropertyChanged("WindowsTitle");
            }
        }

        /// <summary>
        /// Zoom in is allowed up to 5.0 (500%) and zoom out down to 0.2 (20%); both buttons are
        /// re-enabled first, then whichever limit is reached is switched off.
        /// </summary>
        private void UpdateZoomBtnStatus()
        {
            ZoomInBtnEnabled = true;
            ZoomOutBtnEnabled = true;
            if (ZoomScale >= 5.0)
            {
                ZoomInBtnEnabled = false;
            }
            if (ZoomScale <= 0.2)
            {
                ZoomOutBtnEnabled = false;
            }
        }

        double _translateTransformX;
        /// <summary>
        /// Each pan change moves the rotation pivot so it follows the image.
        /// </summary>
        public double TranslateTransformX
        {
            get { return _translateTransformX; }
            set
            {
                SetProperty(ref _translateTransformX, value);
                UpdateRotateTransformImageCenterXY();
            }
        }

        double _translateTransformY;
        public double TranslateTransformY
        {
            get { return _translateTransformY; }
            set
            {
                SetProperty(ref _translateTransformY, value);
                UpdateRotateTransformImageCenterXY();
            }
        }

        double _rotateTransformImageCenterX;
        public double RotateTransformImageCenterX
        {
            get { return _rotateTransformImageCenterX; }
            set
            {
                SetProperty(ref _rotateTransformImageCenterX, value);
            }
        }

        double _rotateTransformImageCenterY;
        public double RotateTransformImageCenterY
        {
            get { return _rotateTransformImageCenterY; }
            set
            {
                SetProperty(ref _rotateTransformImageCenterY, value);
            }
        }

        double _scaleTransformImageCenterX;
        public double ScaleTransformImageCenterX
        {
            get { return _scaleTransformImageCenterX; }
            set
            {
                SetProperty(ref _scaleTransformImageCenterX, value);
            }
        }

        double _scaleTransformImageCenterY;
        public double ScaleTransformImageCenterY
        {
            get { return _scaleTransformImageCenterY; }
            set
            {
                SetProperty(ref _scaleTransformImageCenterY, value);
            }
        }

        /// <summary>
        /// A blank value drops both the folder and its file list. A new folder triggers a rescan,
        /// while a repeated value only refreshes navigation, so stepping within one folder never rescans.
        /// </summary>
        private string CurrentFileFolder
        {
            get { return _currentFileFolder; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _currentFileFolder = null;
                    _fileListInCurrentFolder = null;
                    return;
                }
                if (!value.Equals(_currentFileFolder))
                {
                    _currentFileFolder = value;
                    UpdateFilesInCurrentFolder();
                }
                else if (_fileListInCurrentFolder != null)
                {
                    UpdateNavigationBtnStatus(_fileListInCurrentFolder.IndexOf(CurrentFileFullPath), _fileListInCurrentFolder.Count);
                }
            }
        }

        /// <summary>
        /// Hidden files and extensions rejected by ImageUtils.IsSupportImageFile are skipped.
        /// Navigation state is refreshed either way; when no file matches the list stays null and
        /// both arrows are disabled.
        /// </summary>
        private void UpdateFilesInCurrentFolder()
        {
            if (string.IsNullOrWhiteSpace(_currentFileFolder) || !Directory.Exists(_currentFileFolder))
            {
                _fileListInCurrentFolder = null;
                return;
            }

            _fileListInCurrentFolder = null;

            List<string> files = new List<string>();
            DirectoryInfo directoryInfo = new DirectoryInfo(_currentFileFolder);
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden
                    && ImageUtils.IsSupportImageFile(fileInfo.Extension))
                {
                    string fileName = fileInfo.FullName;
                    files.Add(fileName);
                }
            }

            if (files.Count > 0)
            {
                _fileListInCurrentFolder = files;
                // IndexOf is an exact string match against FileInfo.FullName, so a path written
                // differently gives -1, which UpdateNavigationBtnStatus treats as having no
                // previous image.
                int curIdx = _fileListInCurrentFolder.IndexOf(CurrentFileFullPath);
                int count = _fileListInCurrentFolder.Count();
                UpdateNavigationBtnStatus(curIdx, count);
                return;
            }
            files = null;
            UpdateNavigationBtnStatus(-1, 0);
            return;
        }

        /// <summary>
        /// The path is assigned before the load starts, because doGetFileImage reads
        /// _currentFileFullPath rather than taking the name as an argument.
        /// </summary>
        public void UpdateCurrentFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            CurrentFileFullPath = fileName;

            GASendFileExtEvent(fileName);

            UpdateCurrentFileImage();

        }

        /// <summary>
        /// With one file or fewer nothing happens. At index 0 the index stays 0 and the same file
        /// is reloaded; an index of -1 also lands on 0. Three files with the current one at index 2
        /// load index 1.
        /// </summary>
        public void gotoPreImageFile()
        {
            int curIdx = _fileListInCurrentFolder?.IndexOf(CurrentFileFullPath) ?? -1;
            int count = _fileListInCurrentFolder?.Count() ?? 0;
            if (count <= 1)
            {
                return;
            }

            if (curIdx > 0)
            {
                curIdx--;
            }
            else
            {
                curIdx = 0;
            }
            string preFile = _fileListInCurrentFolder.ElementAt(curIdx);
            UpdateCurrentFile(preFile);
            // Navigation state is set here as well; a move within the same folder does not rescan.
            UpdateNavigationBtnStatus(curIdx, count);
        }

        /// <summary>
        /// Mirrors gotoPreImageFile: the last index stays put and reloads, and -1 becomes 0, the
        /// first file.
        /// </summary>
        public void gotoNextImageFile()
        {
            int curIdx = _fileListInCurrentFolder?.IndexOf(CurrentFileFullPath) ?? -1;
            int count = _fileListInCurrentFolder?.Count() ?? 0;
            if (count <= 1)
            {
                return;
            }

            if (curIdx >= count - 1)
            {
                curIdx = count - 1;
            }
            else
            {
                curIdx++;
            }
            string nextFile = _fileListInCurrentFolder.ElementAt(curIdx);
            UpdateCurrentFile(nextFile);
            UpdateNavigationBtnStatus(curIdx, count);
        }

        /// <summary>
        /// Three files at index 1 enable both arrows; at index 2 only previous is enabled; a single
        /// file disables both.
        /// </summary>
        private void UpdateNavigationBtnStatus(int curIdx, int count)
        {
            if (count <= 1)
            {
                HasPreviousImage = false;
                HasNextImage = false;
                return;
            }

            HasPreviousImage = true;
            HasNextImage = true;

            if (curIdx <= 0)
            {
                HasPreviousImage = false;
            }

            if (curIdx >= count - 1)
            {
                HasNextImage = false;
            }
        }

        /// <summary>
        /// If the directory no longer exists, CurrentFileFolder keeps its earlier value and list.
        /// </summary>
        private void UpdateCurrentFolder()
        {
            if (string.IsNullOrWhiteSpace(_currentFileFullPath))
            {
                CurrentFileFolder = "";
                return;
            }

            string currentFileFolder = Path.GetDirectoryName(_currentFileFullPath);
            if (!string.IsNullOrWhiteSpace(currentFileFolder) && Directory.Exists(currentFileFolder))
            {
                CurrentFileFolder = currentFileFolder;
            }
        }

        /// <summary>
        /// The empty path clears the folder and list; the null image then resets the transforms.
        /// </summary>
        public void ClearCurrentFile()
        {
            CurrentFileFullPath = "";
            CurrentFileImage = null;
        }

        /// <summary>
        /// The extension is lower-cased before sending, so ".HEIC" and ".heic" count together; a
        /// file with no extension sends nothing.
        /// </summary>
        private void GASendFileExtEvent(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            FileInfo fi = new FileInfo(fileName);
            string fileExt = fi.Extension.ToLower();
            if (!string.IsNullOrWhiteSpace(fileExt))
            {
                //Send Event
                GAManager.SendEvent("ExtCollect", fileExt, "Times", 1, true);

                //First Time Used
                if (!ConfigManager.IsSetUsedFirst())
                {
                    GAManager.SendEvent("FirstUsedExt", fileExt, "Times", 1, true);
                    ConfigManager.SetUsedFirst();
                }
            }
        }

        /// <summary>
        /// async void, so nothing awaits it. The previous load is cancelled before the new source
        /// is stored, so quick stepping through a folder only finishes the latest picture.
        /// </summary>
        private async void UpdateCurrentFileImage()
        {
            imageviewCts?.Cancel();
            imageviewCts = null;

            CancellationTokenSource thisTaskCts = new CancellationTokenSource();
            imageviewCts = thisTaskCts;

            await doGetFileImage(thisTaskCts.Token).ConfigureAwait(false);

            Interlocked.CompareExchange(ref imageviewCts, null, thisTaskCts);
        }

        private async Task doGetFileImage(CancellationToken cancellationToken)
        {
            try
            {
                BitmapSource image = null;
                IsGetingFileImage = true;
                // Clearing the image first resets the transforms and drops the previous picture
                // while the new one decodes.
                CurrentFileImage = null;

                // Any failure or cancellation from GetFileImage is absorbed here and leaves image
                // null, so a picture that cannot be read leaves the view empty.
                try
                {
                    image = await GetFileImage(_currentFileFullPath, cancellationToken);
                }
                catch
                {
                    //do nothing
                }

                if (image != null && !cancellationToken.IsCancellationRequested)
                {
                    CurrentFileImage = image;
                }

                return;

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return;
            }
            finally
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    IsGetingFileImage = false;
                }
            }
        }

        /// <summary>
        /// Decoding runs on a pool thread: Magick.NET reads the file, converts it to a
        /// System.Drawing.Bitmap, and that yields a GDI bitmap handle. The token is checked between
        /// each step so a cancelled load stops at the next boundary. The handle is then turned into
        /// a WPF BitmapSource. Any error other than cancellation returns null.
        /// </summary>
        private async Task<BitmapSource> GetFileImage(string fullName, CancellationToken cancellationToken)
        {
            MagickImage mimage = null;
            System.Drawing.Bitmap bm = null;
            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                await Task.Run(() =>
                                {
                                    // Magick.NET's memory limit is set to 89% before every decode.
                                    ResourceLimits.LimitMemory(new Percentage(89));

                                    cancellationToken.ThrowIfCancellationRequested();
                                    mimage = new MagickImage(fullName);

                                    cancellationToken.ThrowIfCancellationRequested();
                                    bm = mimage.ToBitmap();

                                    cancellationToken.ThrowIfCancellationRequested();
                                    hBitmap = bm.GetHbitmap();

                                    cancellationToken.ThrowIfCancellationRequested();
                                }, cancellationToken);

                BitmapSource source = null;

                try
                {
                    source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                catch (Win32Exception)
                {
                    source = null;
                }
                finally
                {
                    // The handle is passed to DeleteObject whether or not the conversion
                    // succeeded, because the BitmapSource does not keep the GDI handle.
                    NativeMethods.DeleteObject(hBitmap);
                }

                return source;

            }
            catch (OperationCanceledException)
            {
                // A load cancelled after GetHbitmap still releases the GDI handle.
                if (hBitmap != IntPtr.Zero)
                {
                    NativeMethods.DeleteObject(hBitmap);
                }
                throw;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The intermediate Bitmap and MagickImage are disposed on every path, including
                // cancellation.
                if (bm != null)
                {
                    bm.Dispose();
                }

                if (null != mimage)
                {
                    mimage.Dispose();
                }
            }
        }

    }
}
