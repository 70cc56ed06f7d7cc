using System;
using System.Xml;
using MyInterfaces;
using System.Text.RegularExpressions;
using System.Collections.Generic;


namespace VersionCheck
{
	public class VersionCheck : IVersionCheck
	{
		XmlTextReader rssReader;
		XmlDocument rssDoc;
		XmlNode nodeRss;
		XmlNode nodeChannel;
		XmlNode nodeItem;
		private List<string> versionsOnServer=new List<string>();
		private Regex MyRegex = new System.Text.RegularExpressions.Regex("((?<Major>\\d*)\\.(?<Minor>\\d*)(\\.(?<Build>\\d*)(\\.(?<Revision>\\d*))?)?)",RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant );
		private string latestVersionOnServer=string.Empty;
		private string RssURL;
		public VersionCheck(string RssURL)
		{
			this.RssURL=RssURL;
		}
		[STAThread]
		static void Main()
		{
		}
		/// <summary>
		/// Empty until readRss has run.
		/// </summary>
		public string GetLatestVersionOnServer()
		{
			return latestVersionOnServer;
		}

		private string readRss()
		{
			// delay 2 seconds
			System.Threading.Thread.Sleep(2000); 
			// instance the reader
			rssReader = new XmlTextReader(RssURL);
			// Stops the reader from fetching external DTDs or entities.
			rssReader.XmlResolver = null;
			
			// instance the document
			rssDoc = new XmlDocument();
			try
			{
				rssDoc.Load(rssReader);
				versionsOnServer.Clear();

				// get rss node first
				for ( int i=0; i<rssDoc.ChildNodes.Count; i++)
					if ( rssDoc.ChildNodes[i].Name == "rss" )
						nodeRss = rssDoc.ChildNodes[i];
		
				// get channel node
				for ( int i=0; i<nodeRss.ChildNodes.Count; i++)
					if ( nodeRss.ChildNodes[i].Name == "channel" )
						nodeChannel = nodeRss.ChildNodes[i];
				string Version;
				// read the version from each item title and add it to the list
				for ( int i=0; i<nodeChannel.ChildNodes.Count; i++)
					// this rss contains many nodes, but we only interest in 'item' node
					if ( nodeChannel.ChildNodes[i].Name == "item" ) 
					{
						nodeItem = nodeChannel.ChildNodes[i];
						Version=MyRegex.Match(nodeItem["title"].InnerText).ToString().Trim();
						// The optional Build group can match empty, so a title like "2.1.zip"
						// yields "2.1." and the trailing dot is dropped.
						if(Version.EndsWith("."))
						{
							Version=Version.Substring(0,Version.Length-1).Trim();
						}
						if(Version!=string.Empty)
						{
							versionsOnServer.Add(Version);
						}
					}
				// Descending version order puts the latest entry on top.
				versionsOnServer.Sort( delegate(string x, string y) {  return CompareVersions(y, x); } );
				// With no versions found, indexing throws and the catch returns an empty string.
				latestVersionOnServer=versionsOnServer[0];
				return latestVersionOnServer;
			}
			catch
			{
			latestVersionOnServer=string.Empty;
				//return empty string if no connection there
				return latestVersionOnServer;
			}
			finally
			{
				rssReader.Close();
			}
		}
		/// <summary>
		/// Compares the dotted parts as numbers, so 1.10 is above 1.9; with equal leading parts
		/// the version with more parts is the greater.
		/// </summary>
		private static int CompareVersions(string x, string y)
		{
			string[] xParts=x.Split(new char[] {'.'});
			string[] yParts=y.Split(new char[] {'.'});
			for ( int i=0; i<xParts.Length && i<yParts.Length; i++)
			{
				// The parts hold digits only, so zero-padding to the same length orders them as numbers.
				int result=string.CompareOrdinal(xParts[i].PadLeft(yParts[i].Length,'0'), yParts[i].PadLeft(xParts[i].Length,'0'));
				if(result!=0)
				{
					return result;
				}
			}
			return xParts.Length.CompareTo(yParts.Length);
		}
		public bool NewVersionAvailable(string currentVersion)
		{
			bool Answer=false;
			string[] SourceForgeVersion;
			string[] InstalledVersion;
			string SourceForgeVers=readRss();
			SourceForgeVersion=SourceForgeVers.Split(new char[] {'.'});
			InstalledVersion=currentVersion.Split(new char[] {'.'});
			int I=0;
			// An empty result means the feed could not be read or held no version, so no update is
			// reported.
			if(SourceForgeVers!=string.Empty)
			{
			try
			{
			do
			{
				try
				{
				
				
			// Parts are compared left to right and the first unequal part decides; if all parts
			// match, the answer stays false.
			if(short.Parse(SourceForgeVersion[I])>short.Parse(InstalledVersion[I]))
				{
					Answer=true;break;
				}
			if(short.Parse(SourceForgeVersion[I])<short.Parse(InstalledVersion[I]))
				{
					break;
				}
				I++;
				}
				catch
				{
					// A part that is not a short number, or a server version with more parts than
					// the installed one, counts as newer; "1.2.3" against "1.2" gives true.
					Answer=true;
					break;
				}
			} while(I<SourceForgeVersion.Length);
			}
			catch
			{}
			}
			return Answer;

			
		}
	}
}
