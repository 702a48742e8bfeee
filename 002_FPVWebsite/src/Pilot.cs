/*
 * Pilot record for the website, with an ID, name, phonetic name, photo URL, SillyName,
 * CatchPhrase, and first and last names.
 */
using System;

namespace FPVWebsite
{
	public class Pilot
	{
		public Guid ID { get; set; }
		public string Name { get; set; }
		public string Phonetic { get; set; }
		public string PhotoURL { get; set; }
		public string SillyName { get; set; }
		public string CatchPhrase { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }

		public Pilot()
		{
		}
	}

}
