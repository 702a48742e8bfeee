/*
 * Base for website objects that turn back into a RaceLib object of type T. The base Convert
 * returns null, so subclasses override it.
 */
using System;
using RaceLib;


namespace FPVWebsite
{
	public class ConvertableBaseObject<T> : BaseObject
		where T : RaceLib.BaseObject
	{

		public ConvertableBaseObject() : base()
		{
		}

		public ConvertableBaseObject(RaceLib.BaseObject baseObject) : base(baseObject) { }


		public virtual T Convert(IDatabase database)
		{
			return null;
		}


		/// <summary>
		/// Matches on each member's ToString name, case-sensitive. An unknown name returns
		/// default(S), which is the enum's zero value.
		/// </summary>
		public static S GetEnumFromString<S>(string name)
		{
			foreach (S e in Enum.GetValues(typeof(S)))
				if (e.ToString() == name)
					return e;
			return default(S);
		}

	}
}
