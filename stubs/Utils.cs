// Stand-in for the host editor's utility library (Elravo.Utils*): only the members
// that Elravo.Api calls, doing the plain work their names say.
namespace Elravo.Utils
{
	using System;
	using System.Collections.Generic;

	public enum SortDirection
	{
		Ascending,
		Descending
	}

	public interface ILogger
	{
		void Debug(string aFormat, params object[] aArgs);
		void Info(string aFormat, params object[] aArgs);
		void DumpException(Exception aException, string aMessage);
	}

	/// <summary>
	/// The switches the host was started with; a switch is set in the environment
	/// variable ELRAVO_SWITCHES, a comma-separated list.
	/// </summary>
	public static class CommandLineParams
	{
		public static bool HasSwitch(string aSwitch)
		{
			string switches = Environment.GetEnvironmentVariable("ELRAVO_SWITCHES") ?? "";
			return Array.IndexOf(switches.Split(','), aSwitch) >= 0;
		}
	}
}

namespace Elravo.Utils.Manifests
{
	using System;
	using System.Globalization;

	public class TextRepository
	{
		public CultureInfo CurrentCulture { get { return CultureInfo.CurrentCulture; } }
	}

	public class ApplicationManifest
	{
		private class ConsoleLogger : ILogger
		{
			public bool DebugEnabled;

			public void Debug(string aFormat, params object[] aArgs)
			{
				if (DebugEnabled)
					Console.Error.WriteLine(aFormat, aArgs);
			}

			public void Info(string aFormat, params object[] aArgs)
			{
				Console.Error.WriteLine(aFormat, aArgs);
			}

			public void DumpException(Exception aException, string aMessage)
			{
				Console.Error.WriteLine("{0}: {1}", aMessage, aException);
			}
		}

		private static readonly ConsoleLogger sLogger = new ConsoleLogger { DebugEnabled = CommandLineParams.HasSwitch("debug") };

		public static ApplicationManifest Instance { get; } = new ApplicationManifest();

		public TextRepository TextRepository { get; } = new TextRepository();

		public static ILogger GetLogger()
		{
			return sLogger;
		}

		public void FatalExit(string aFormat, params object[] aArgs)
		{
			throw new InvalidOperationException(string.Format(aFormat, aArgs));
		}
	}
}

namespace Elravo.Utils.StaticUtils
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;

	public enum TrimmingType
	{
		None,
		Space
	}

	public enum CleanupType
	{
		None,
		Empty
	}

	public static class StringUtils
	{
		public static string NormalizeWhitespace(string aText)
		{
			return string.Join(" ", aText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// One CSV line: each value in quotes when it holds a separator, quote or line break.
		/// </summary>
		public static string MakeCsvString(object[] aValues)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < aValues.Length; i++)
			{
				if (i > 0)
					sb.Append(',');
				string s = aValues[i] == null ? "" : aValues[i].ToString();
				if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
					s = "\"" + s.Replace("\"", "\"\"") + "\"";
				sb.Append(s);
			}
			return sb.ToString();
		}

		public static string[] SplitAndTrim(string aText, string aSeparator, TrimmingType aTrimming, CleanupType aCleanup)
		{
			var parts = aText.Split(new[] { aSeparator }, StringSplitOptions.None).AsEnumerable();
			if (aTrimming == TrimmingType.Space)
				parts = parts.Select(p => p.Trim());
			if (aCleanup == CleanupType.Empty)
				parts = parts.Where(p => p.Length > 0);
			return parts.ToArray();
		}
	}

	public static class FileUtils
	{
		public static void SaveTextFile(string aText, string aFileName)
		{
			File.WriteAllText(aFileName, aText, Encoding.UTF8);
		}
	}

	public static class DebugUtils
	{
		public static void Fail(string aFormat, params object[] aArgs)
		{
			Manifests.ApplicationManifest.GetLogger().Info("FAIL: " + aFormat, aArgs);
		}
	}

	public static class ReflectUtils
	{
		public delegate object ValueGetter(object aObject);

		public delegate void ValueSetter(object aObject, object aValue);

		public static object FastCreateObject(Type aType, Type[] aParamTypes, object[] aArgs)
		{
			return aType.GetConstructor(aParamTypes).Invoke(aArgs);
		}
	}
}

namespace Elravo.Utils.Data
{
	using System.Collections.Generic;

	/// <summary>
	/// A dictionary that keeps its entries in a list: reachable by key and by position.
	/// </summary>
	public class ListDictionary<TKey, TValue>
	{
		private readonly List<TKey> mKeys = new List<TKey>();
		private readonly List<TValue> mValues = new List<TValue>();
		private readonly Dictionary<TKey, int> mIndex = new Dictionary<TKey, int>();

		public int Count { get { return mKeys.Count; } }

		public List<TKey> KeyList { get { return mKeys; } }

		public List<TValue> Values { get { return mValues; } }

		public TValue this[int aIndex]
		{
			get { return mValues[aIndex]; }
		}

		public TValue this[TKey aKey]
		{
			get { return mValues[mIndex[aKey]]; }
			set
			{
				int idx;
				if (mIndex.TryGetValue(aKey, out idx))
					mValues[idx] = value;
				else
					Add(aKey, value);
			}
		}

		public void Add(TKey aKey, TValue aValue)
		{
			mIndex.Add(aKey, mKeys.Count);
			mKeys.Add(aKey);
			mValues.Add(aValue);
		}

		public bool Contains(TKey aKey)
		{
			return mIndex.ContainsKey(aKey);
		}

		public bool TryGetValue(TKey aKey, out TValue aValue)
		{
			int idx;
			if (mIndex.TryGetValue(aKey, out idx))
			{
				aValue = mValues[idx];
				return true;
			}
			aValue = default(TValue);
			return false;
		}

		public void RemoveAt(int aIndex)
		{
			mKeys.RemoveAt(aIndex);
			mValues.RemoveAt(aIndex);
			Reindex();
		}

		public void Clear()
		{
			mKeys.Clear();
			mValues.Clear();
			mIndex.Clear();
		}

		public List<TValue> GetValuesList()
		{
			return new List<TValue>(mValues);
		}

		public void Sort()
		{
			Sort(Comparer<TKey>.Default);
		}

		/// <summary>Orders the entries by key.</summary>
		public void Sort(IComparer<TKey> aComparer)
		{
			var order = new List<int>();
			for (int i = 0; i < mKeys.Count; i++)
				order.Add(i);
			order.Sort((a, b) => aComparer.Compare(mKeys[a], mKeys[b]));
			var keys = order.ConvertAll(i => mKeys[i]);
			var values = order.ConvertAll(i => mValues[i]);
			mKeys.Clear();
			mKeys.AddRange(keys);
			mValues.Clear();
			mValues.AddRange(values);
			Reindex();
		}

		private void Reindex()
		{
			mIndex.Clear();
			for (int i = 0; i < mKeys.Count; i++)
				mIndex[mKeys[i]] = i;
		}
	}
}
