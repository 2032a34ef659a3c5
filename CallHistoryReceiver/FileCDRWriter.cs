using System;
using System.IO;
using GenericUtilsNet;
using TCX.Configuration;

namespace CallHistoryReceiver
{
	/// <summary>
	/// Writes CDR lines to a single rolling cdr.log, or to one file per call when configured with
	/// style 2; config changes and Open take a lock on this object.
	/// </summary>
	class FileCDRWriter : ICDRWriter // It writes the call logs to a file.
		
	{	
		bool _afile_per_call;
		string _path;
		StreamWriter _stream;
		uint   _max_size_MB = 250;
		
		public string Name { get; private set; }

		public void ReadConfig (IPhoneSystem _phsys, int style)
		{
			lock (this)
			{
				Log<CHReceiver>.Trace(" [CDR] Configuring file writer, style: {0}", style);
				
				_afile_per_call = style == 2; // style 2 -> one file per call
				Name = "FileWriter(" + style + ")";

				var path = _phsys.GetParameterValue("CDR_LOGGING_PATH");
				UpdatePath(path);

				var max = _phsys.GetParameterValue("CDR_LOGGING_FILESIZE");
				if (max != null)
				{
					UpdateMaxFileSize(max);
				}
			}
		}

		public void UpdateConfigParam(string name, string val)
		{
			if (null == val)
				return;
			
			lock (this)
			{
				switch (name)
				{
					case "CDR_LOGGING_PATH":
						UpdatePath(val);
						break;
					case "CDR_LOGGING_FILESIZE":
						UpdateMaxFileSize(val);
						break;
				}
			}
		}

		/// <summary>
		/// Returns false without opening anything when no usable path is configured, so callers
		/// must not rely on Write producing output.
		/// </summary>
		public bool Open (DateTime dateTime, int cid)
		{
			if (null != _path)
			{
				lock (this)
				{
					_stream = OpenFile (dateTime, cid);
					return (null != _stream);
				}
			}
				
			return false;
		}
		
		public void Write (string line)
		{
			if (null != _stream)
				_stream.WriteLine (line);
		}
		
		public void FlushAndClose ()
		{
			if (null != _stream)
			{
				_stream.Flush ();
				_stream.Dispose ();
				_stream = null;
			}
		}

		public void Shutdown () {}
		
		void UpdatePath (string path)
		{
			if (string.IsNullOrEmpty (path))
			{
				// Set the default log folder
				var log_folder = ApplicationConfiguration.Instance.Log.Folder;
				if (string.IsNullOrEmpty (log_folder))
				{
					Log<CHReceiver>.Error ("Can not determine where to save CDR records. Set CDR_LOGGING_PATH parameter");
					_path = null; // Can not determine where to save files. Do not log CDRs.
					return;
				}
				_path = Path.Combine (log_folder, "CDRLogs"); // save files to <log folder>/CDRLogs
			}
			else
			{
				// Local or UNC path
				_path = path;
			}

			// The path is normalised to an absolute form before the folder is created, so a
			// relative setting becomes relative to the process working directory.
			_path = Path.GetFullPath(_path);
			Log<CHReceiver>.Trace(" [CDR] Path: '{0}'", _path);

			if (!Directory.Exists(_path))
			{
				Directory.CreateDirectory(_path);
			}

			Log<CHReceiver>.Trace("CDR log is being written to '{0}'", _path);
		}
		
		void UpdateMaxFileSize (string maxs)
		{
			if (string.IsNullOrEmpty(maxs))
				return;
			
			Log<CHReceiver>.Trace(" [CDR] configured max file size: {0}", maxs);
			uint max = 0;
			// Zero or unparsable values fall back to the 250 MB default rather than disabling
			// rotation.
			if (uint.TryParse(maxs, out max) && max >0)
			{
				_max_size_MB = max;
			}
			else
			{
				_max_size_MB = 250;
			}
			
			Log<CHReceiver>.Trace(" [CDR] Max CDR file size is set to {0} MB",_max_size_MB);
		}
		
		/// <summary>
		/// Returns null on any failure, which Open reports as false; the exception is logged, not
		/// rethrown.
		/// </summary>
		StreamWriter OpenFile (DateTime dateTime, int cid)
		{
			var name = "cdr.log";
			
			// style 2 -> one file per call
			if (_afile_per_call)
				name = String.Format ("cdr-{0:yyMMddHHmmss}.{1}.log", dateTime, cid);
			
			string path = null;
			try
			{
				path = Path.Combine(_path, name);
				FileStream fileStream;
				// Loops until an open stream remains; after a rotation the path is reopened and
				// creates a fresh, empty cdr.log.
				do 
				{
					Log<CHReceiver>.Trace("[CDR] file writer: open/create file '{0}'",path);
					fileStream = File.Open (path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
					var sz = fileStream.Seek (0, SeekOrigin.End);
					// Per-call files are never rotated. Example: the default 250 MB limit is
					// 250*1024*1024 = 262144000 bytes, computed as unsigned long to avoid
					// overflowing uint.
					if (! _afile_per_call && sz >= (long)(_max_size_MB*1024ul*1024ul))
					{
						// if the file size is greater that configured (default: 250Mb)
						// the current file is renamed and new one (cdr.log) is used
						var nowUtc = DateTime.UtcNow;
						// The rotated name uses UTC time to the second, e.g. cdr-240101120000.log.
						var oldpath = Path.Combine(_path, String.Format ("cdr-{0:yyMMddHHmmss}.log", nowUtc));
						fileStream.Dispose ();    // so that we can rename it
						fileStream = null;        // preparing a variable for next .Open(...)
						try 
						{
							File.Move (path, oldpath);
						}
						catch 
						{   
							// Current time already has name conflict with an existing file
							oldpath = Path.Combine (_path, string.Format ("cdr-{0:yyMMddHHmmss}.log", nowUtc.AddSeconds (1)));
							// Only one retry one second later is made; a second collision throws
							// and is logged by the outer catch.
							File.Move (path, oldpath);
						}
					}
				}				
				while (fileStream == null);

				return new StreamWriter(fileStream);
				
			}
			catch (Exception x)
			{
				Log<CHReceiver>.Error("Failed to open/create file '{0}'. Exception: {1}",path,x.ToString());
			}
			
			return null;
		}
	}
}
