/*
 * Pairs a category path with an optional replacement path. NewPath is an empty string, not null,
 * when the one-argument constructor is used.
 */
namespace Evmelix.Update
{
	class PatEdCategory
	{
		public PatEdCategory(string path)
		{
			m_path = path;
			
		}
		
		public PatEdCategory(string path, string newpath)
		{
			m_path = path;
			m_newpath = newpath;
		}
		
		public string Path
		{
			get { return m_path; }
		}
		
		public string NewPath
		{
			get { return m_newpath; }
		}
		
		string m_path;
		string m_newpath = string.Empty;
	}
}
