/*
 * Turns server XML replies into typed records and fetches track data from the server.
 * Entity.FromString first looks at the reply's root element: if it is <error>, it throws a
 * DrarinexException carrying that element's text. Otherwise it deserializes the whole text into
 * the requested type. TrackInfo maps a <track> element, and TrackCollection maps a <tracks> list
 * of them. TrackInfo's static lookups send a GET-style request through Requester with a
 * hyphen-free GUID. They parse the reply as a TrackCollection through FromString.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace drarinex.shared.Entities
{
	public class Entity
	{
        public Entity()
        {
        }

        /// <summary>
        /// Expects the text to start with an XML declaration. The first Read consumes that
        /// declaration, so only the node after it is checked for &lt;error&gt;.
        /// </summary>
        public static T FromString<T>(string xml)
		{
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			// A null resolver stops external DTDs and entities from being fetched while parsing.
			reader.XmlResolver = null;

			// read <?xml ...>
			reader.Read();

			// read root node
			if (reader.Read())
			{
				string error = string.Empty;

				// Check if this is a problem
				if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "error"))
				{
					// Moves to the text node inside <error>. For example, "<error>Bad id</error>"
					// throws with the message "Bad id".
					reader.Read();
					error = reader.Value;
					reader.Close();
					throw new Exceptions.DrarinexException(error);
				}
			}




			XmlSerializer serializer = new XmlSerializer(typeof(T));

			// A second reader is needed because the first one has already moved past the root
			// element. XmlSerializer has to start from the top of the document.
			reader = new XmlTextReader(new StringReader(xml));
			reader.XmlResolver = null;

			// Succeeds only when T's XmlRoot name matches the reply's root element.
			T record = (T)serializer.Deserialize(reader);

			reader.Close();

			return record;
		}
	}

	[XmlRoot("track")]
	public class TrackInfo
	{
		private string _name;
		[XmlElement("name")]
		public string Name
		{
		  get { return _name; }
		  set { _name = value; }
		}
		
		
		private string _description;
		[XmlElement("description")]
		public string Description
		{
		  get { return _description; }
		  set { _description = value; }
		}

		private Guid _flashId;
		[XmlElement("flash_guid")]
		public Guid FlashId
		{
		  get { return _flashId; }
		  set { _flashId = value; }
		}
		
		private int _id;
		[XmlElement("id")]
		public int Id
		{
		  get { return _id; }
		  set { _id = value; }
		}
		
		private float _tempo;
		[XmlElement("tempo")]
		public float Tempo
		{
		  get { return _tempo; }
		  set { _tempo = value; }
		}
		
		private string _length;
		[XmlElement("length")]
		public string Length
		{
		  get { return _length; }
		  set { _length = value; }
		}
		
		private int _isLoop;
		[XmlElement("is_loop")]
		public int IsLoop
		{
		  get { return _isLoop; }
		  set { _isLoop = value; }
		}
		
		private int _subscriberId;
		[XmlElement("subscriber_id")]
		public int SubscriberId
		{
		  get { return _subscriberId; }
		  set { _subscriberId = value; }
		}

		private string _subscriberPseudonym;
		[XmlElement("subscriber_pseudonym")]
		public string SubscriberPseudonym
		{
		  get { return _subscriberPseudonym; }
		  set { _subscriberPseudonym = value; }
		}

		/// <summary>
		/// Because [XmlElement] is on the list, &lt;track&gt; elements sit directly under
		/// &lt;tracks&gt;, with no extra wrapper element.
		/// </summary>
		[XmlRoot("tracks")]
		public class TrackCollection
		{
			[XmlElement("track")]
			public List<TrackInfo> Tracks;
		}

		/// <summary>
		/// Returns a new list holding the parsed tracks, so callers can change it without touching
		/// the deserialized collection.
		/// </summary>
		public static List<TrackInfo> GetTracksForSubscriber(Guid subscriberGuid)
		{
            Response resp = Requester.MakeRequest(string.Format("requestfilter.php?mode=gettracksbysubscriberguid&id={0}", Requester.MangleGuid(subscriberGuid)));

            TrackCollection collection = Entity.FromString<TrackCollection>(resp.Result);

            return new List<TrackInfo>(collection.Tracks);
		}

        /// <summary>
        /// Returns only the first &lt;track&gt; of the reply. It throws a DrarinexException when
        /// the reply has none.
        /// </summary>
        public static TrackInfo GetTrackbyGuid(Guid trackGuid)
        {
            Response resp = Requester.MakeRequest(string.Format("requestfilter.php?mode=gettrackbyguid&id={0}", Requester.MangleGuid(trackGuid)));

			TrackCollection collection = Entity.FromString<TrackCollection>(resp.Result);

            if (collection.Tracks.Count == 0)
            {
                throw new Exceptions.DrarinexException("No track found with id {0}.", trackGuid.ToString());
            }

            return collection.Tracks[0];
        }

        public override string ToString()
        {
            // For example, Name "Intro" with Tempo 120 gives "Intro (120 bpm)".
            return string.Format("{0} ({1} bpm)", this.Name, this.Tempo);
        }


    }
}
