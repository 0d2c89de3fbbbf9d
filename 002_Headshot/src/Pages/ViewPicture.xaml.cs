using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.IO;
using Microsoft.Devices;
using System;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Media;
using System.Threading;
using Microsoft.Phone.Tasks;

namespace Headshot.Pages
{
	public partial class ViewPicture : PhoneApplicationPage
	{
        private const string TRIAL_MESSAGE = "很高兴您喜欢此照片，请下载完整版以便保存照片到相册。当然，我们也在商场提供了一个有广告叫Headshot Free的免费版本。                                                                                                                                     \n\n点击\"确定\"购买全版本，点击\"取消\"继续。                                ";

        private App m_app;

		public ViewPicture()
		{
			InitializeComponent();

			this.m_app = Application.Current as App;
			
			BitmapImage currentImage = new BitmapImage();
			// SetSource reads the shared capture stream; CreateWriteableBitmap rewinds it before
			// decoding it again.
			currentImage.SetSource(m_app.CurrentImage);
			
			MainImage.Source = currentImage;
			
            //hide ad control
            adControl.Visibility = Visibility.Collapsed;
		}
		


        /// <summary>
        /// Save taken photo to Windows Phone pic library
        /// A complete version feature
        /// </summary>
        private void SavePicture()
        {

            //create a new wrb for saving
            WriteableBitmap wrb = CreateWriteableBitmap(m_app.CurrentImage);
            //save image
            SaveCapturedImage(wrb);

            //show dialog
            MessageBox.Show("照片已保存到相机，请按\"确定\"继续拍照。                                        ", "照片已保存!        ", MessageBoxButton.OK);

            //go
            if (NavigationService.CanGoBack)
            {
                // Only go back when the journal has an entry.
                NavigationService.GoBack();
            }
        }


        /// <summary>
        /// helper method to save a version of a WB
        /// A complete version feature
        /// </summary>
        /// <param name="imageToSave"></param>
        private void SaveCapturedImage(WriteableBitmap imageToSave)
        {
            //save it to the pictures history
            MediaLibrary mediaLibrary = new MediaLibrary();


            //save to a memory stream
            MemoryStream ms = new MemoryStream();
            // Orientation 0 and quality 100, the top of the 0–100 range.
            imageToSave.SaveJpeg(ms, imageToSave.PixelWidth, imageToSave.PixelHeight, 0, 100);
            // Rewind so the camera roll reads the JPEG from its first byte.
            ms.Position = 0;

            //generate a new file name
            string fileName = string.Format("{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);

            //save it to camera roll
            mediaLibrary.SavePictureToCameraRoll(fileName, ms);

        }

        private WriteableBitmap CreateWriteableBitmap(Stream imageStream)
        {
            WriteableBitmap bmp = null;

            //figure out the resolution our camera is using 
            System.Windows.Size resolution = m_app.Camera.Resolution;
            // The bitmap takes the camera's current resolution, so the saved JPEG has those
            // dimensions.
            bmp = new WriteableBitmap((int)resolution.Width, (int)resolution.Height);



            //load the image
            imageStream.Position = 0;
            // Rewind first, because the stream may already have been read for the preview.
            bmp.LoadJpeg(imageStream);



            return bmp;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
		{
            //save the image to the camera roll
			if (m_app.IsTrial)
			{
				// Trial users never reach the save path; Cancel leaves the page as it is.
				MessageBoxResult result = MessageBox.Show("很高兴您喜欢此照片，请下载完整版以便保存照片到相册。我们也在商场提供了一个有广告叫Headshot Free的免费版本。                                                                                                                                        \n\n点击\"确认\"购买完整版，\"取消\"继续。                                  ", "Buy Full Version to Save Photo", MessageBoxButton.OKCancel);
								
				if (result == MessageBoxResult.OK)
				{
                    //show the marketplace UI
					MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
					// With no content identifier set, the task opens this app's own store page.
					marketplaceDetailTask.Show();
				}
			}
            else
            {
                //show saving schreen
                savingImage.Visibility = Visibility.Visible;

                //save the image
				ThreadPool.QueueUserWorkItem(state =>
				{
					// The work item hops straight back to the UI thread, since SavePicture shows a
					// MessageBox and navigates. The click handler returns first, so the saving
					// overlay can be drawn before the save runs.
					Dispatcher.BeginInvoke(() =>
					{
						SavePicture();
					});
				});
                    
			}
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
            //go
			NavigationService.GoBack();
		}
	}
}
