/*
 * Holds a RaceLib object's ID and timestamps in a plain class and turns it to and from indented
 * JSON with Newtonsoft.
 */
using System;
using Newtonsoft.Json;


namespace FPVWebsite
{
	public class BaseObject
	{
		public Guid ID { get; set; }
		public DateTime Modified { get; set; }
		public DateTime Creation { get; set; }




		public BaseObject()
		{
		}

		/// <summary>
		/// Copies only ID, Modified and Creation from the RaceLib object.
		/// </summary>
		public BaseObject(RaceLib.BaseObject baseObject)
		{
			ID = baseObject.ID;
			Modified = baseObject.Modified;
			Creation = baseObject.Creation;
		}


		public string ToJSON()
		{
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}

		/// <summary>
		/// T is unconstrained, so any type can be read back, not only BaseObject subclasses.
		/// </summary>
		public static T FromJSON<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json);
		}

	}

}
