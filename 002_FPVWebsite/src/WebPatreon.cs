using RaceLib;

namespace FPVWebsite
{
	/// <summary>
	/// A supporter as the website lists them.
	/// </summary>
	public class WebPatreon : ConvertableBaseObject<Patreon>
	{
		public string Name { get; set; }
		public string ThumbURL { get; set; }

		public override Patreon Convert(IDatabase database)
		{
			return new Patreon { ID = ID, Name = Name, ThumbURL = ThumbURL, Creation = Creation, Modified = Modified };
		}
	}

	/// <summary>
	/// A sponsor as the website lists them; Filename is the image's address on the website.
	/// </summary>
	public class WebSponsor : BaseObject
	{
		public string Name { get; set; }
		public string Filename { get; set; }

		public Sponsor Convert()
		{
			return new Sponsor { ID = ID, Name = Name, Filename = Filename, Creation = Creation, Modified = Modified };
		}
	}
}
