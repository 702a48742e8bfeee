/*
 * Serializes a sequence of BaseObject subclasses as one indented JSON array, like the
 * single-object ToJSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace FPVWebsite
{
	public static class BaseObjectExtension
	{

		public static string ToJSON<T>(this IEnumerable<T> ts) where T : BaseObject
		{
			return JsonConvert.SerializeObject(ts, Formatting.Indented);
		}

	}

}
