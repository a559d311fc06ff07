/*
 * Process-wide localization state held in one lazily created instance: the application UI culture,
 * a cache of ResourceManager objects keyed by resource name, and two tables mapping language
 * display names to codes. Init or ChangeLocalizationLanguage creates the instance, which sets the
 * current thread's UI culture and then fills the language tables. GetString finds the translation
 * resource from the calling assembly's name and marks keys it cannot find. The exception-message
 * helpers rewrite a client-version message from its parts and turn the runtime's
 * resource-recursion message back into the mscorlib text it names.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Reflection;

using Codice.Utils;

namespace Codice.CM.Common
{
	public class Localization
	{
	  private static Localization        singleton = null;
		private Hashtable LongAvailableLanguages;
		private Hashtable ShortAvailableLanguages;

		private Hashtable m_resourceManagers;

    private CultureInfo m_AplicationCulture;

		/// <summary>
		/// The lock makes concurrent first lookups of one name add a single manager; later calls
		/// with another assembly for the same name reuse the first one.
		/// </summary>
		private static void AddResource(string resourcename, Assembly asm)
		{
			lock(Get().m_resourceManagers.SyncRoot)
			{
				if(!Get().m_resourceManagers.ContainsKey(resourcename))
				{
					Get().m_resourceManagers.Add(resourcename, new ResourceManager(resourcename, asm));
				}
			}
		}

		private static Localization Get()
		{
			if (singleton == null)
			{
			  Init(null);
			}

			return singleton;
		}

	 	public static bool IsInitialized
		{
			get { return singleton!=null; }
		}
		
		public static CultureInfo AplicationCulture
		{
			get 
			{
				return (singleton!=null) ?  singleton.m_AplicationCulture : null;
			}
		}	

		/// <summary>
		/// Replaces the instance even if one exists, dropping its cached resource managers; any
		/// failure, such as an unknown culture name, is rethrown as CmException "INVALID_CULTURE".
		/// </summary>
		public static void ChangeLocalizationLanguage(string newLanguage)
		{
			try
			{
				singleton = new Localization(newLanguage);
				singleton.LoadAvailableCultures(); 
			}
			catch
			{
				throw new CmException("INVALID_CULTURE");
			}
      
		}
        public static void Init(String language)
		{
            // Recreates the instance when the requested code differs from the current two-letter
            // name, e.g. "es-ES" differs from "es"; Init(null) on an existing instance also
            // recreates, keeping the thread's culture.
            if (singleton == null || singleton.m_AplicationCulture.TwoLetterISOLanguageName != language) singleton = new Localization(language);
            singleton.LoadAvailableCultures();
		}

		private ResourceManager mSystemRM = null;

		private object mSystemRMLock = new object();

		private Localization(string language) 
		{
			m_resourceManagers = new Hashtable();

			if(language != null && language != "") 
			{
				// Only the calling thread's UI culture changes; SetThreadCulture copies the stored
				// culture to other threads.
				Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(language);
			}

			m_AplicationCulture = Thread.CurrentThread.CurrentUICulture;

		}

		public static void SetThreadCulture(Thread th)
		{
			if(singleton==null) return;

			th.CurrentUICulture = singleton.m_AplicationCulture ;
		}

		public static string GetString(string name) 
		{
			// The resource is named after the calling assembly, e.g. an assembly named Client
			// reads Client.ClientTranslations.
			Assembly whocalled = Assembly.GetCallingAssembly();

			string resxNamespace = whocalled.GetName().Name;

			string fileWithTranslations = resxNamespace + "." + resxNamespace + "Translations";

			string res1 = GetStringFromResxFile(
				name, fileWithTranslations, whocalled);
			
			// A found non-empty value is returned; a missing key (null) gives the UNLOCALIZED
			// marker; an empty value stays empty.
			if (res1!=null && res1 != "")
			{
				return res1;
			}

			if (res1==null)
			{
				return "[[UNLOCALIZED: "+name+", "+resxNamespace+"Translations]]";
			}
			else
			{
				return string.Empty;
			}
		}

		
		/// <summary>
		/// Registers the manager on first use, then looks the key up in the stored application
		/// culture.
		/// </summary>
		public static string GetStringFromResxFile(string name, string resxName, Assembly asm) 
		{			
			AddResource(resxName, asm);

			ResourceManager rm = (ResourceManager) Get().m_resourceManagers[resxName];

			CultureInfo ci = Get().m_AplicationCulture;

			return rm.GetString(name,ci);
		}

		/// <summary>
		/// The client-version message is checked first; on Mono any other message is returned
		/// unchanged, elsewhere it goes through FixInfiniteLoopMessage.
		/// </summary>
		public static string GetCorrectExceptionMessage(string exMessage)
		{
			string clientRes = GetClientVersionMessage(exMessage);

			if(clientRes != null)
				return clientRes;

			if(PlatformIdentifier.IsRunningUnderMono())
				return clientRes ?? exMessage;

			return FixInfiniteLoopMessage(exMessage);
		}

		/// <summary>
		/// Expects exactly three '@'-separated parts, e.g. "CLIENT_VERSION_DOESNT_MATCH@A@B"
		/// formats the resource with A as {0} and B as {1}. GetString here resolves against this
		/// assembly's translations, and any exception, such as a null message, yields null.
		/// </summary>
		private static string GetClientVersionMessage(string exMessage)
		{
			try
			{
				if (!exMessage.StartsWith(
						"CLIENT_VERSION_DOESNT_MATCH"))
				{
					return null;
				}

				string[] values = exMessage.Split('@');

				if (values.Length != 3 || !values[0].Equals("CLIENT_VERSION_DOESNT_MATCH"))
				{
					return null;
				}

				string resource = GetString(values[0]);

				if (resource == null || resource == string.Empty)
				{
					return null;
				}

				return string.Format(resource, values[1], values[2]);
			}
			catch
			{
				return null;
			}
		}

		private static string FixInfiniteLoopMessage(string exMessage)
		{
			// The pattern captures the resource key from the runtime's recursion message; the key
			// is then looked up in mscorlib's own resources.
			Match match = mInfiniteLoopErrorExp.Match(exMessage);

			if(!match.Success)
				return exMessage;

			string ResourceNameKey = match.Groups["key"].ToString();

			string ResourceLocalizedValue = GetSystemKeyValue(ResourceNameKey);

			if(ResourceLocalizedValue == null)
				return string.Empty;

			try
			{
                // Ten null arguments satisfy placeholders {0} to {9}; a higher index makes Format
                // throw, and the unformatted text is returned.
                object[] emptyParams = new object[10];
                return string.Format(ResourceLocalizedValue, emptyParams);
			}
			catch
			{
				return ResourceLocalizedValue;
			}
		}

		/// <summary>
		/// Checks, locks, then checks again, so each instance creates at most one mscorlib manager.
		/// </summary>
		private static ResourceManager GetSystemResourceManager()
		{
			if(Localization.Get().mSystemRM != null)
				return Localization.Get().mSystemRM;

			lock(typeof(System.Environment))
			{
				if(Localization.Get().mSystemRM != null)
					return Localization.Get().mSystemRM;

				Localization.Get().mSystemRM = new ResourceManager(
					"mscorlib", typeof(string).Assembly);
			}

			return Localization.Get().mSystemRM;
		}

		private static string GetSystemKeyValue(string key)
		{
			ResourceManager rm = GetSystemResourceManager();

			CultureInfo ci = Localization.Get().m_AplicationCulture;

			// Lookups on the shared system manager run one at a time under the instance lock.
			lock(Localization.Get().mSystemRMLock)
			{
				return rm.GetString(key, ci);
			}
		}

		private void LoadAvailableCultures()
		{
			LongAvailableLanguages = new Hashtable();
			ShortAvailableLanguages = new Hashtable();

			// Display names come from this assembly's translations; if both keys translate to the
			// same text, the second Add throws.
			LongAvailableLanguages.Add(GetString("ENGLISH"), "en");
			LongAvailableLanguages.Add(GetString("SPANISH"), "es");

			ShortAvailableLanguages.Add("en", GetString("ENGLISH"));
			ShortAvailableLanguages.Add("es", GetString("SPANISH"));
		}
		
		private static readonly Regex mInfiniteLoopErrorExp = new Regex(
			@"\[Resource lookup failed - infinite recursion detected.  Resource name: (?<key>.+)\]",
			RegexOptions.Compiled);

		/// <summary>
		/// Returns the display names sorted, not the codes.
		/// </summary>
		public static ICollection GetAvailableCultures()
		{
			ArrayList transList = new ArrayList(Get().LongAvailableLanguages.Keys);
			transList.Sort();
			return transList;
		}
		
		/// <summary>
		/// Unknown display names give an empty string rather than null; GetCultureFromId does the
		/// same in the other direction.
		/// </summary>
		public static string GetCultureId(string language)
		{
			string cultureId = Get().LongAvailableLanguages[language] as string;
				
			return (cultureId!=null) ? cultureId : string.Empty;
		}

		public static string GetCultureFromId(string cultureId)
		{
			string cName = Get().ShortAvailableLanguages[cultureId] as string;
			return (cName!=null) ? cName : string.Empty;
		}
	 
		
	} 
}
