/*
 * Base search type that keeps site categories as a list of arrays, where slot 0 holds the main
 * categories and slot 1 the sub categories, and round-trips them to XML through WriteXml and
 * ReadXml. The static constructor runs once before first use: it creates a temp directory named
 * after the assembly title and points the default trace listener at the log file named in
 * setting.ini. Scrap and TopX both build a Condition and pass it to the virtual Do. Progress
 * reaches listeners through the ProgressChanged overloads. Stop sets a volatile flag that
 * NewRequst clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Velnefen.IO;
using Velnefen.Net;

namespace Velnefen.Search
{
	[XmlRoot("Search",IsNullable = false)]
	public class Search : ISearch, IXmlSerializable
	{
		public static Speed ExtractSpeed = Speed.Car;

		/// <summary>
		/// Taken only by the Status property, so reads and writes of _status are serialized against
		/// each other.
		/// </summary>
		protected readonly object _myLock = new object();

		protected static Ini _setting;
		private static DefaultTraceListener dtl;
		private static AssemblyTitleAttribute asmttl;
		public static string TempPath;

		static Search()
		{
			// The executing assembly must carry an AssemblyTitleAttribute; if it is absent, asmttl
			// is null and the next line throws inside the static constructor.
			asmttl = (AssemblyTitleAttribute)(Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute)));
			// With a temp path of C:\Temp\ and a title of X, TempPath becomes C:\Temp\X\; the
			// trailing backslash lets callers append file names directly.
			TempPath = Path.GetTempPath() + asmttl.Title + @"\";

			_setting = new Ini("./setting.ini", false);

			dtl = (DefaultTraceListener)Debug.Listeners["Default"];

			if (!Directory.Exists(TempPath))
			{
				Directory.CreateDirectory(TempPath);
			}

			string temp = _setting["Debug", "Log"];

			// The log is redirected only when the configured path already exists, and it is then
			// deleted, so each run starts the log fresh.
			if(File.Exists(temp))
			{
				dtl.LogFileName = temp;
				File.Delete(dtl.LogFileName);

			}
		}

		public static object ParseJScriptGetValue(string valueName, string nodetype)
		{
			return null;
		}

		virtual public IEnumerable<SiteCategory> Division(Provider provider, Action<double> report) { return null; }
		virtual public IEnumerable<SiteCategory> Division(string keywords, Action<double> report) { return null; }

		#region Constructor and Destructor

		/* Constructor and Destructor */

		public Search()
		{
			// Declare XML format
			_isStopRequested = false;

			XmlDeclaration xmldecl;
			// The field initializer has already created _CategoryNodeDoc, and appending the
			// declaration here places it before any element added later.
			xmldecl = _CategoryNodeDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
			_CategoryNodeDoc.AppendChild(xmldecl);
		}

		#endregion

		#region Event Methods

		/// <summary>
		/// Slot 0 holds the main categories and slot 1 the sub categories; the XmlSerializer goes
		/// through IXmlSerializable for this type, so the attribute does not drive its output.
		/// </summary>
		[XmlElement("Category")]
		protected List<SiteCategory[]> _Category = new List<SiteCategory[]>();
		protected int CompareByCategoryName(SiteCategory x, SiteCategory y)
		{
			return x["name"].CompareTo(y["name"]);
		}

		public event EventHandler OnProgressChanged;
		protected void ProgressChanged(double percentage)
		{
			// The null check lets progress be raised when no handler is attached; the overloads
			// differ only in which SearchEventArgs fields they fill.
			if (OnProgressChanged != null)
				OnProgressChanged(this, new SearchEventArgs { Progress = percentage, Product = null });
		}

		protected void ProgressChanged(double percentage, Record rec)
		{
			if (OnProgressChanged != null)
				OnProgressChanged(this, new SearchEventArgs { Progress = percentage, Product = rec });

		}

		/// <summary>
		/// An int argument selects this overload, which sets Count instead of Progress; passing 5
		/// lands here, while 5.0 goes to the percentage version.
		/// </summary>
		protected void ProgressChanged(int total, Record rec)
		{
			if (OnProgressChanged != null)
				OnProgressChanged(this, new SearchEventArgs { Count = total, Product = rec });
		}

		protected void ProgressChanged(SearchEventArgs ev)
		{
			if (OnProgressChanged != null)
				OnProgressChanged(this, ev);
		}

		#endregion

		#region Public Methods

		public virtual List<Record> Scrap(SiteCategory category)
		{
			// Limit is int.MaxValue, so no cap is placed on the number of records.
			return Do(new Condition() { Category=category["url"], Limit=int.MaxValue});
		}

		/* Public Methods */

		protected void NewRequst()
		{
			// Must be called before a new run; otherwise a Stop from an earlier run leaves the
			// flag set.
			_isStopRequested = false;
		}

		public void Stop()
		{
			// This is cooperative: work stops only where it checks IsStopRequested.
			_isStopRequested = true;
		}

		public bool IsStopRequested
		{
			get { return _isStopRequested; }
			protected set { _isStopRequested = value; }
		}

		public string LastErrorMsg
		{
			get { return _error; }
			protected set { _error = value; }
		}

		public List<string> RecordColumn { get { return _header; } }

		public virtual IEnumerable<SiteCategory> Category(string name)
		{
			// Requires _Category to be filled first, or indexing slot 0 throws; it returns null
			// when nothing matches, whereas the SiteCategory overload returns an empty list.
			SiteCategory subcat = SiteCategory.Get(_Category[0], name,"L0");

			if (subcat == null)
				return null;

			return new List<SiteCategory> { subcat };
		}

		public virtual IEnumerable<SiteCategory> Category(SiteCategory category)
		{
			return new List<SiteCategory>();
		}

		public virtual IEnumerable<SiteCategory> SubCategory(string name)
		{
			// Same lookup as Category(string), with level tag L1; it returns null when nothing
			// matches.
			SiteCategory subcat = SiteCategory.Get(_Category[0], name, "L1");

			if (subcat == null)
				return null;

			return new List<SiteCategory> { subcat };
		}

		public virtual List<Record> TopX(List<string> keywords, int X)
		{
			return Do(new Condition() { Keys = keywords, Status = CondStatus.CondKeys, Limit = X });
		}

		public virtual List<Record> Do(Condition cond)
		{
			new NotImplementedException();

			return null;
		}

		public virtual int Do(Condition cond, ref List<string> pages)
		{
			new NotImplementedException();

			return 0;
		}

		public virtual bool DoAsync(Condition cond)
		{
			new NotImplementedException();

			return false;
		}

		public virtual int GetResultNum(object obj)
		{
			new NotImplementedException();
			return 0;
		}

		public virtual bool LoadCategory()
		{
			new NotImplementedException();

			return false;
		}

		public virtual bool GetProductDetails(ref Record prod)
		{
			// The ref parameter lets an override replace the record itself; this version only
			// refreshes it.
			return prod.RefreshDetails();
		}

		#endregion

		#region Public Properties

		/* Public Properties */
		[XmlAttribute("Site")]
		public virtual string Site
		{
			get
			{
				return this._site;
			}
			protected set
			{
				this._site = value;
			}
		}

		[XmlAttribute("MainCategories")]
		public SiteCategory[] MainCategories
		{
			get
			{
				// Each call builds a new array, which is empty (never null) when slot 0 is missing
				// or null.
				List<SiteCategory> categories = new List<SiteCategory>();
				if (_Category.Count > 0 && _Category[0] != null)
				{
					foreach (SiteCategory category in _Category[0])
					{
						categories.Add(category);
					}
				}
				return categories.ToArray();
			}
		}

		[XmlAttribute("SubCategories")]
		public SiteCategory[] SubCategories
		{
			get
			{
				List<SiteCategory> categories = new List<SiteCategory>();
				// Needs at least two slots; otherwise the result is an empty array.
				if (_Category.Count > 1 && _Category[1] != null)
				{
					foreach (SiteCategory category in _Category[1])
					{
						categories.Add(category);
					}
				}
				return categories.ToArray();
			}
		}


		public virtual Nation Area
		{
			get
			{
				return this._area;
			}
			protected set
			{
				this._area = value;
			}
		}

		public string Encoding
		{
			get
			{
				return this._encoding;
			}
			protected set
			{
				this._encoding = value;
			}
		}

		public string Xml
		{
			get
			{
				return this._xmlName;
			}
			protected set
			{
				this._xmlName = value;
			}
		}

		public SearchStatus Status
		{
			get
			{
				lock (_myLock)
				{
					return _status;
				}
			}
			protected set
			{
				lock (_myLock)
				{
					_status = value;
				}
			}
		}

		public int MaxDegreeOfParallelism
		{
			get
			{
				return _maxDegreeOfParallelism;
			}
			protected set
			{
				_maxDegreeOfParallelism = value;
			}
		}

		#endregion

		/// <summary>
		/// The two arrays are appended, so if this instance already holds categories, the imported
		/// ones land in slots 2 and 3, where MainCategories and SubCategories never read.
		/// </summary>
		public void CategoryImport(Search s)
		{
			List<SiteCategory> mainCategories = new List<SiteCategory>();
			foreach (SiteCategory c in s.MainCategories)
			{
				mainCategories.Add(c);
			}

			_Category.Add(mainCategories.ToArray());

			{
				List<SiteCategory> subCategories = new List<SiteCategory>();
				foreach (SiteCategory c in s.SubCategories)
				{
					subCategories.Add(c);
				}

				_Category.Add(subCategories.ToArray());
			}
		}

		#region Private Data Members

		/* Private Data Members */
		private volatile bool _isStopRequested;
		private SearchStatus _status = new SearchStatus { Value = SearchStats.Idle };
		private int _maxDegreeOfParallelism = 64;
		private string _site = string.Empty;
		private string _xmlName = string.Empty;
		private string _encoding = "UTF-8";
		private Nation _area = Nation.Japan;

		protected Net.HtmlDoc htmldoc = new Net.HtmlDoc();
		protected List<string> _header = new List<string>();
		protected XmlDocument _CategoryNodeDoc = new XmlDocument();
		private string _error = string.Empty;
		#endregion

		#region IXmlSerializable Members

		/* IXmlSerializable Members */
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader xml)
		{
			// An empty element leaves _Category untouched.
			if (xml.IsEmptyElement)
				return;


			xml.ReadToDescendant("MainCategories");
			// int.Parse throws if the Number attribute is missing.
			int num = int.Parse(xml.GetAttribute("Number"));
			List<SiteCategory> categories = new List<SiteCategory>();

			if (num > 0)
			{
				xml.ReadToFollowing("L0");
				// Deserialize consumes one element and leaves the reader on the next node, so the
				// loop continues only while L0 elements follow one another.
				do
				{
					XmlSerializer ser = new XmlSerializer(typeof(XmlElement));

					XmlElement node = ser.Deserialize(xml) as XmlElement;
					categories.Add(new SiteCategory(node));
				}
				while (xml.Name.Equals("L0"));
			}
			// Slot 0 is appended even when empty, so sub categories always sit at slot 1.
			_Category.Add(categories.ToArray());

			categories = new List<SiteCategory>();
			xml.ReadToNextSibling("SubCategories");
			xml.MoveToElement();

			// This mirrors WriteXml, which writes SubCategories only when there are main
			// categories; the short-circuit avoids reading a Number attribute that was never
			// written.
			if (MainCategories.Count() > 0 && int.Parse(xml.GetAttribute("Number")) > 0)
			{


				xml.ReadToFollowing("L0");
				do
				{
					XmlSerializer ser = new XmlSerializer(typeof(XmlElement));

					XmlElement node = ser.Deserialize(xml) as XmlElement;
					categories.Add(new SiteCategory(node));
				}
				while (xml.Name.Equals("L0"));
			}
			_Category.Add(categories.ToArray());
		}

		public void WriteXml(XmlWriter xml)
		{
			// ReadXml jumps straight to MainCategories, so this Url is not read back into Site.
			xml.WriteStartElement("Site");
			xml.WriteAttributeString("Url", this.Site);
			xml.WriteEndElement();

			xml.WriteStartElement("MainCategories");
			xml.WriteAttributeString("Number", MainCategories.Count().ToString());
			foreach (SiteCategory category in MainCategories)
			{
				XmlSerializer ser = new XmlSerializer(category.GetType());
				ser.Serialize(xml, category);
			}

			xml.WriteEndElement();

			// SubCategories returns an array, never null, so this test depends on the main count.
			if (MainCategories.Count() > 0 && SubCategories != null)
			{
				xml.WriteStartElement("SubCategories");
				xml.WriteAttributeString("Number", SubCategories.Count().ToString());

				if (SubCategories.Count() > 0)
				{
					foreach (SiteCategory category in SubCategories)
					{
						XmlSerializer ser = new XmlSerializer(category.GetType());
						ser.Serialize(xml, category);
					}
				}

				xml.WriteEndElement();
			}
		}

		public void CategoryExportXml(string name)
		{
			XmlSerializer ser = new XmlSerializer(typeof(Search));
			// FileMode.Create overwrites an existing file; XmlRoot wraps the WriteXml output in a
			// Search element.
			FileStream fs = new FileStream(name, FileMode.Create);
			ser.Serialize(fs, this);
			fs.Close();
		}
		#endregion

	}
}
