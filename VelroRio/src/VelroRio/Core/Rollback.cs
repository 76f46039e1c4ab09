using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;

using VelroRio.Util;
using Microsoft.Win32;

namespace VelroRio.Core
{

    class Rollback
    {
        private const string BEGIN_REG = "<Begin.Reg>";
        private const string END_REG = "<End.Reg>";
        private string m_path = "";


		private ArrayList m_skipDirectory;
        private List<string> m_rollbackFile;
		
		/// <summary>
        /// Rollback 정보를 저장할 RollbackInfo 파일 경로를 설정한다.
		/// </summary>
        /// <param name="downloadPath">RollbackInfo 파일이 위치할 경로</param>
		public Rollback( string downloadPath )
		{   
			// Every record method appends to this one file, and DoRollback replays it top to
			// bottom.
			m_path = Util.Path.AddBackslash(downloadPath) + "VelroRioRollback.rec";
            m_rollbackFile = new List<string>();
		}

        ~Rollback()
        {   
        }

		/// <summary>
		/// 폴더에 롤백 정보를 추가한다.
		/// </summary>
		/// <param name="originalPath"></param>
        /// <remarks>
        /// 폴더의 경우 존재하지 않음을 기록하도록 한다.
        /// </remarks>
		private void Add( string originalPath )
		{
			FileInfo info = new FileInfo( originalPath );
			if (info.Directory.Exists == false )
			{
				// Only the highest missing ancestor is recorded, and its subtree is then skipped,
				// since rollback deletes the whole folder.
				this.RecordNoExistDirectory(info.Directory);
			}
			else
			{
                if (this.IsInSkipDirectory(originalPath) == true)
                {
                    return;
                }
                // An entry with no "::" makes rollback delete the path.
                this.RecordRollbackFile(originalPath, null);
			}
		}

        /// <summary>
        /// 파일에 롤백 정보를 추가한다.
        /// </summary>
        /// <remarks>
        /// 파일의 경우 이동하게 되므로 rollbackPath는 이동하여 저장한 경로를 기록하도록 한다.
        /// </remarks>
        public void Add(string originalPath, string rollbackPath, bool remain)
		{
			if ( rollbackPath == null)
			{
				this.Add( originalPath );
				return;
			}
			if ( rollbackPath.Length == 0 )
			{
				this.Add( originalPath );
				return;
			}

			if ( this.IsInSkipDirectory( originalPath) == true )
			{
				return;
			}

			// 이미 파일 경로를 구했다면 return 한다.
			if ( File.Exists( originalPath ) == true )
			{
				if ( File.Exists( rollbackPath )== false )
				{
					FileInfo info = new FileInfo( rollbackPath );
					info.Directory.Create();
					if ( remain == true )
					{
						File.Copy( originalPath, rollbackPath, true );
					}
					else
					{
						// Without remain, the original is moved away, so rollback must move it
						// back before the path is used.
						File.Move( originalPath, rollbackPath );
					}
                    this.RecordRollbackFile(originalPath, rollbackPath);
                }
            }
            else
            {
                this.Add(originalPath);
			}
		}

		/// <summary>
		/// 스킵 디렉토리에 포함되어 있는지 여부를 가져온다.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private bool IsInSkipDirectory( string path )
		{
			if ( this.m_skipDirectory == null)
			{
				return false;
			}

			foreach( string skip in this.m_skipDirectory )
			{
				// This is a plain prefix match; the skip entries end in a backslash so sibling
				// names sharing the prefix don't match.
				if ( path.IndexOf( skip) == 0 )
				{
					return true;
				}
			}
			return false;
		}

        private void RecordRollbackFile(string originalPath, string rollbackPath)
        {
            // Each original path is recorded at most once per instance, so the earliest state is
            // what gets restored.
            if (this.m_rollbackFile.Contains(originalPath) == true)
            {
                return;
            }
            this.m_rollbackFile.Add(originalPath);

            string fileRollbackInfo;
            if (rollbackPath == null)
            {
                fileRollbackInfo = string.Format("{0}", originalPath);
            }
            else
            {
                fileRollbackInfo = string.Format("{0}::{1}", originalPath, rollbackPath);
            }

            StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
            if (recordFileStream != null)
            {
                recordFileStream.WriteLine(fileRollbackInfo);
                recordFileStream.Close();
            }
        }

        /// <summary>
        /// 존재하지 않는 폴더에 대한 롤백 정보를 추가한다.
        /// </summary>
        /// <param name="current"></param>
		private void RecordNoExistDirectory(DirectoryInfo current)
		{
			if (current.Exists == true)
			{
				return;
			}
			DirectoryInfo parent = current;
			while ( current != null )
			{
				if ( current.Exists == false )
				{
					parent = current;
					current = current.Parent;
				}
				else
				{
					current = null;
				}
			}
			
			StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
			if (recordFileStream != null )
			{	
				recordFileStream.WriteLine(parent.FullName);
				recordFileStream.Close();
			}

			string add = Util.Path.AddBackslash( parent.FullName );
			if ( m_skipDirectory == null )
			{
				m_skipDirectory = new ArrayList();
			}
			m_skipDirectory.Add( add );

		}

        /// <summary>
        /// 로그를 남김
        /// </summary>
        /// <param name="value"></param>
		private void Record(string value)
		{
			StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
			if (recordFileStream != null )
			{
				recordFileStream.WriteLine(value);
				recordFileStream.Close();
			}
		}

		public void AddRegistry( RegistryKey regkey )
		{
			if (regkey == null)
			{
				return;
			}

			string[] names = regkey.GetValueNames();
			foreach (string name in names)
			{
				AddRegistryValue(regkey, name);
			}

			string[] subkeys = regkey.GetSubKeyNames();
			foreach (string subkey in subkeys)
			{
				AddRegistrySubKey(regkey, subkey);
			}
		}

		public void AddRegistrySubKey( RegistryKey regkey, string subkey )
		{
			if (regkey == null)
			{
				return;
			}

			RegistryKey subRegkey = regkey.OpenSubKey(subkey);
			if (subRegkey == null)
			{		
				StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
				if (recordFileStream != null)
				{
					recordFileStream.WriteLine(BEGIN_REG);
					// A subkey that cannot be opened is recorded as a lone key path, so rollback
					// deletes the key.
					recordFileStream.WriteLine(regkey.ToString()+"\\"+subkey);
					recordFileStream.WriteLine(END_REG);
					recordFileStream.Close();
				}
			}
			else
			{
				AddRegistry( subRegkey );
				subRegkey.Close();
			}
		}

		public void AddRegistryValue( RegistryKey regkey, string name )
		{
			if (regkey == null)
			{
				return;
			}

			// Unexpanded, so that an expandable string is restored as it was written.
			Object obj = regkey.GetValue( name, null, RegistryValueOptions.DoNotExpandEnvironmentNames );
			if ( obj != null )
			{
				StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
				if (recordFileStream != null)
				{
					recordFileStream.WriteLine(BEGIN_REG);
					recordFileStream.WriteLine(regkey.ToString());
					recordFileStream.WriteLine(name);
					// The data stays on its one line in Base64: the bytes of binary data, else the
					// text in UTF-8, the strings of a multi-string joined with NUL.
					byte[] data = obj as byte[];
					if ( data == null )
					{
						data = Encoding.UTF8.GetBytes( obj is string[] ? string.Join( "\0", (string[])obj ) : obj.ToString() );
					}
					recordFileStream.WriteLine(Convert.ToBase64String( data ));
					recordFileStream.WriteLine(regkey.GetValueKind(name));
					recordFileStream.WriteLine(END_REG);
					recordFileStream.Close();
				}
			}
			else
			{
				StreamWriter recordFileStream = new StreamWriter(m_path, true, System.Text.Encoding.Default);
				if (recordFileStream != null)
				{
					recordFileStream.WriteLine(BEGIN_REG);
					recordFileStream.WriteLine(regkey.ToString());
					recordFileStream.WriteLine(name);
					recordFileStream.WriteLine(END_REG);
					recordFileStream.Close();
				}
			}
		}

		public void DoRollback()
		{
            // 쌓인 정보가 없을 경우 return
            if (!File.Exists(m_path))
            {
                return;
            }
            StreamReader rollbackStream = new StreamReader(m_path, System.Text.Encoding.Default);
			try
			{
				rollbackStream.BaseStream.Seek( 0, SeekOrigin.Begin );

				// Entries are replayed in the order they were recorded.
				while ( rollbackStream.Peek() > -1 )
				{
					string line = rollbackStream.ReadLine();

					if (line == BEGIN_REG)
					{
						ApplyRollbackRegistry(rollbackStream);
					}
					else
					{
						ApplyRollback(line);
					}
				}
			}
			finally
			{
				rollbackStream.Close();
			}
		}

		private void ApplyRollback(string readLine)
		{
			int rollbackSeparator;
			string orgPath = null;
			string copyPath = null;

			rollbackSeparator =readLine.IndexOf( "::" );
			// An entry without "::" names something that did not exist before the update, so it is
			// deleted.
			if (rollbackSeparator < 0) // SeRollbackSeparator 자체가 없으매, 새로 만들어진 폴더이므로, Rollback 처리(=폴더삭제) 대상이 맞음.
			{
				if (Directory.Exists(readLine))
				{
					// 폴더안에 있는 파일들의 속성을 변경
					VelroRio.Util.Path.UncheckReadonly( new DirectoryInfo(readLine), true);
					Directory.Delete(readLine, true);
				}
                else if (File.Exists(readLine))
                {
                    orgPath = readLine;
                    VelroRio.Util.Path.UncheckReadonly(orgPath);
                    File.Delete(orgPath);
                }
			}
			else
			{
                orgPath = readLine.Substring(0, rollbackSeparator);
				copyPath = readLine.Substring( rollbackSeparator+"::".Length );
		
				// originalFileName 파일에 대한 처리 기록이 있어 originalFileName 이러한 이름으로 backup되어 있으면,
				// copybackFileName 이름으로 originalFileName 에 대한 업데이트 처리가 된 것이므로, 이제 처리가 되었으므로,
				// copybackFileName을 backup된 origin에 해당하는 original Path로 Rollback 처리한다.
				if ( File.Exists(copyPath))
				{
					if ( File.Exists(orgPath) )		// 실제로 존재하는 실파일이 있다면 파일 삭제.
					{
						VelroRio.Util.Path.UncheckReadonly( orgPath );
						File.Delete(orgPath);
					}
					// Puts the backed-up file back at its original path; if no backup is found,
					// the entry is skipped.
					File.Move(copyPath, orgPath);  	// BackUp된 원래 파일의 순서에 해당하는 이름으로 rename(즉, 복귀)한다.
				}
			}
		}

		private void ApplyRollbackRegistry(StreamReader rollbackStream)
        {
			int i=0;
            string readLine;
            string keyPath= "";
			string valueName = "";
			string data = "";
			string kind = "";

			while( rollbackStream.Peek() > -1 )
			{
				readLine = rollbackStream.ReadLine();
				if (readLine == END_REG)
				{
					break;
				}

				switch ( i )
				{
					case 0:
						keyPath = readLine;
						break;
					case 1:
						valueName = readLine;
						break;
					case 2:
						data = readLine;
						break;
					case 3:
						kind = readLine;
						break;
				}
				i++;
			}

			RegistryKey regkey = StringKeyToRegistryKey( keyPath );
			if ( regkey == null )
			{
				return;
			}

			// i becomes the index of the last line read: 0 means key only, 1 adds a value name, 2
			// adds data, 3 adds the kind.
			i--;
			switch( i )
			{
				case 0:
					// key만 존재하면 레지스트리 생성 이전 상태 입니다. 그래서 키를 지움
					DeleteRegistryKey( regkey );
					break;
				case 1:
					// value name 만 있으면 값이 없던 상태이므로 값을 지운다.
					regkey.DeleteValue( valueName, false );
					break;
				case 2:
					// 기본 value value name 만 레지스트리가 생서된다.
					regkey.SetValue( valueName, data );
					break;
				case 3:
					// value value name 만 레지스트리가 생서된다.
					// The data as AddRegistryValue wrote it: Base64 of the bytes, or of the text.
					RegistryValueKind valueKind = StringToRegistryValueKind(kind);
					byte[] bytes = Convert.FromBase64String( data );
					string text = Encoding.UTF8.GetString( bytes );
					object value = valueKind == RegistryValueKind.Binary ? bytes : valueKind == RegistryValueKind.MultiString ? (object)text.Split( '\0' ) : text;
					regkey.SetValue( valueName, value, valueKind );
					break;
			}
			regkey.Close();
		}

		private RegistryKey StringKeyToRegistryKey( string key )
		{
			RegistryKey regkey = null;
			RegistryKey baseRegkey = null;

			if ( key.IndexOf( Registry.ClassesRoot.ToString())== 0 )
			{
				baseRegkey = Registry.ClassesRoot;
			}
			else if ( key.IndexOf( Registry.CurrentConfig.ToString()) == 0 )
			{
				baseRegkey = Registry.CurrentConfig;
			}
			else if ( key.IndexOf( Registry.CurrentUser.ToString()) == 0 )
			{
				baseRegkey = Registry.CurrentUser;
			}
			else if ( key.IndexOf( Registry.DynData.ToString()) == 0 )
			{
				baseRegkey = Registry.DynData;
			}
			else if ( key.IndexOf( Registry.LocalMachine.ToString()) == 0 )
			{
				baseRegkey = Registry.LocalMachine;
			}
			else if ( key.IndexOf( Registry.PerformanceData.ToString()) == 0 )
			{
				baseRegkey = Registry.PerformanceData;
			}

			if ( baseRegkey != null )
			{
				// Removes the root name plus the following backslash, for example
				// "HKEY_CURRENT_USER\Software" becomes "Software".
				key = key.Remove(0, baseRegkey.ToString().Length+1 );
				regkey = baseRegkey.OpenSubKey(key, true);
			}

			return regkey;
		}

		private void DeleteRegistryKey( RegistryKey key )
		{
			string sKeypath;
			string sSubKey = "";

			sKeypath = key.ToString();
			int pos = sKeypath.LastIndexOf( "\\" );

			// 베이스 키는 지울수 없당
			if ( pos <= 0 )
			{
				return;
			}

			sSubKey = sKeypath.Substring( pos + 1 );
			key = StringKeyToRegistryKey( sKeypath.Remove( pos ) );

			if ( key != null )
			{
				key.DeleteSubKeyTree( sSubKey );
				key.Close();
			}
		}

		private RegistryValueKind StringToRegistryValueKind( string kind)
		{
			Object obj = null;

			try
			{
				obj = Enum.Parse( typeof(RegistryValueKind), kind );
			}
			catch { return RegistryValueKind.String; }// 스트링으로 지정
			
			if ( obj != null 
				&& obj.GetType() == typeof(RegistryValueKind) )
			{
				return (RegistryValueKind)obj;
			}

			return RegistryValueKind.String;
		}

    }
}
