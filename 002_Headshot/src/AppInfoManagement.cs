/*
 * Keeps one AppInfo record in isolated storage as appInfo.xml and loads it once, when the lazily
 * created singleton is built. Each mutator changes the in-memory record and then rewrites the
 * whole file, so the stored values match the last change. App reads the open count before it calls
 * AppOpened.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace Headshot
{
	public class AppInfoManagement
	{
		private const string m_filename = "appInfo.xml";

		private static AppInfoManagement _instance = null;

		private readonly IsolatedStorageFile m_isostore;

		public static AppInfoManagement GetInstance()
		{
			if (_instance == null)
			{
				_instance = new AppInfoManagement();
			}
			return _instance;
		}

		public AppInfoManagement()
		{
			m_isostore = IsolatedStorageFile.GetUserStoreForApplication();
			LoadData();
		}

		private void LoadData()
		{
			if (m_isostore.FileExists(m_filename))
			{
				var stream = m_isostore.OpenFile(m_filename, FileMode.Open);
				var serializer = new XmlSerializer(typeof (AppInfo));
				// If the file holds something other than an AppInfo, "as" leaves _appInfo null. A
				// damaged file that can't be read starts a new AppInfo.
				try
				{
					_appInfo = serializer.Deserialize(stream) as AppInfo;
				}
				catch (InvalidOperationException)
				{
					_appInfo = new AppInfo();
				}
				stream.Close();
				stream.Dispose();
			}
			else
			{
				_appInfo = new AppInfo();
			}
		}

		private void SaveData()
		{
			// CreateFile creates the file or truncates an existing one, so each save replaces the
			// previous XML completely.
			var stream = m_isostore.CreateFile(m_filename);
			var serializer = new XmlSerializer(typeof(AppInfo));
			serializer.Serialize(stream, AppInfo);
			stream.Close();
			stream.Dispose();
		}

		private AppInfo _appInfo;

		public void AppOpened()
		{
			// TimesOpened is a short, so in the default unchecked context this increment wraps to
			// a negative count after 32767.
			AppInfo.TimesOpened++;
			SaveData();
		}

		public void V3Shown()
		{
			AppInfo.V3UpdateShown = true;
			SaveData();
		}

		public void HelpPageShown()
		{
			AppInfo.HelpPageShown++;
			SaveData();
		}

        public int TimesHelpPageShown()
        {
            return AppInfo.HelpPageShown;
        }

		public int NumTimesOpened()
		{
			return AppInfo.TimesOpened;
		}

		public AppInfo AppInfo 
		{
			get { return _appInfo; }
		}


	}
}
