using System;
using System.Xml;

namespace MailWasherPro.Models
{
	/// <summary>
	/// A reporting service that spam can be sent to
	/// </summary>
	public class ReportingService : System.IComparable
	{
		public ReportingService( string name )
		{
			this.name = name;
		}

		public ReportingService( XmlNode serviceNode )
		{
			// Get name
			XmlNode nameNode = serviceNode.Attributes.GetNamedItem( "Name" );

			if( nameNode != null )
			{
				name = nameNode.Value;
			}

			XmlNode enabledNode = serviceNode.Attributes.GetNamedItem( "Enabled" );

			if( enabledNode != null )
			{
				// bool.Parse accepts only "True" or "False" in any case and throws on anything
				// else, so a hand-edited Enabled attribute stops the whole service from loading.
				enabled = bool.Parse( enabledNode.InnerText );
			}
			else
			{
				// A missing Enabled attribute means disabled here, unlike the field default of
				// true used by the name-only constructor.
				enabled = false;
			}

			XmlNode domainOnlyNode = serviceNode.Attributes.GetNamedItem( "AccountDomainOnly" );

			if( domainOnlyNode != null )
			{
				accountDomainOnly = bool.Parse( domainOnlyNode.InnerText );
			}

			XmlNode emailToNode = serviceNode.SelectSingleNode( "EmailTo" );
			if( emailToNode != null )
			{
				emailTo = emailToNode.InnerText;
			}

			// Select Email Account
			XmlNode sendAccountNode = serviceNode.SelectSingleNode( "SendAccount" );
			if( sendAccountNode != null )
			{
				// Find account with specified ID
				sendAccount = MailWasherPro.Data.EmailDataSet.GetAccount( sendAccountNode.InnerText );
			}

			// Get the current symbol colour of the name
			XmlNode symbolNode = serviceNode.SelectSingleNode( "SymbolColour" );

			if( symbolNode != null )
			{
				symbolColour = symbolNode.InnerText;
			}

			// Get the current symbol text of the name
			symbolNode = serviceNode.SelectSingleNode( "SymbolText" );

			if( symbolNode != null )
			{
				symbolText = symbolNode.InnerText;
			}

			// Get the current content of the service email
			symbolNode = serviceNode.SelectSingleNode( "EmailContent" );

			if( symbolNode != null )
			{
				emailContent = symbolNode.InnerText;
			}

			// Get colour of symbol text
			symbolNode = serviceNode.SelectSingleNode( "TextColour" );

			if( symbolNode != null )
			{
				// Only the exact text "Black" gives black; any other value, including a
				// misspelling, falls back to White.
				if( symbolNode.InnerText.Equals( Filter.FilterTextColour.Black.ToString() ) )
				{
					symbolTextColour = Filter.FilterTextColour.Black;
				}
				else
				{
					symbolTextColour = Filter.FilterTextColour.White;
				}
			}
		}

		/// <summary>
		/// Converts the reporting service to a xml element so it can be written to file
		/// </summary>
		/// <param name="doc">Document to insert the element into</param>
		/// <returns>The document element containing the service details</returns>
		public XmlElement ToXmlElement( XmlDocument doc )
		{
			// A service without a name is never written, so callers appending the result must
			// allow for null.
			if( string.IsNullOrEmpty( name ) )
			{
				return null;
			}

			// Create element
			XmlElement serviceElement = doc.CreateElement( "Service" );

			// Set name attribute
			serviceElement.SetAttribute( "Name", name );

			// Set enabled attribute
			serviceElement.SetAttribute( "Enabled", enabled.ToString() );

			// Set account domain only attribute
			serviceElement.SetAttribute( "AccountDomainOnly", accountDomainOnly.ToString() );

			// Set email to stat value
			XmlElement childElement = doc.CreateElement( "EmailTo" );
			childElement.InnerText = emailTo;
			serviceElement.AppendChild( childElement );

			// Add service account uid value
			childElement = doc.CreateElement( "SendAccount" );
			// A null UID writes an empty SendAccount element, which the constructor then reads
			// back as an empty ID rather than skipping the lookup.
			childElement.InnerText = ( sendAccount != null ? sendAccount.UID : null );
			serviceElement.AppendChild( childElement );

			// Add symbol colour value
			childElement = doc.CreateElement( "SymbolColour" );
			childElement.InnerText = symbolColour;
			serviceElement.AppendChild( childElement );

			// Add symbol text colour value
			childElement = doc.CreateElement( "TextColour" );
			childElement.InnerText = symbolTextColour.ToString();
			serviceElement.AppendChild( childElement );

			// Add symbol text value
			childElement = doc.CreateElement( "SymbolText" );
			// A null symbolText writes an empty SymbolText element, unlike emailContent which is
			// omitted.
			childElement.InnerText = symbolText;
			serviceElement.AppendChild( childElement );

			// Add content value
			if( emailContent != null )
			{
				// EmailContent is omitted when null, and the constructor then leaves emailContent
				// null, so the round trip keeps null distinct from empty.
				childElement = doc.CreateElement( "EmailContent" );
				childElement.InnerText = emailContent.ToString();
				serviceElement.AppendChild( childElement );
			}

			// Finally return element
			return serviceElement;
		}
		#region Properties
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public string EmailTo
		{
			get
			{
				return emailTo;
			}
			set
			{
				emailTo = value;
			}
		}

		public string EmailContent
		{
			get
			{
				return emailContent;
			}
			set
			{
				emailContent = value;
			}
		}

		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				enabled = value;
			}
		}

		public EmailAccount SendAccount
		{
			get
			{
				return sendAccount;
			}

			set
			{
				sendAccount = value;
			}
		}

		public string SymbolText
		{
			get
			{
				return symbolText;
			}
			set
			{
				symbolText = value;
			}
		}

		public Filter.FilterTextColour TextColour
		{
			get
			{
				return symbolTextColour;
			}
			set
			{
				symbolTextColour = value;
			}
		}

		public string SymbolColour
		{
			get
			{
				return symbolColour;
			}
			set
			{
				symbolColour = value;
			}
		}

		public bool AccountDomainOnly
		{
			get
			{
				return accountDomainOnly;
			}
			set
			{
				accountDomainOnly = value;
			}
		}
		#endregion
		/// <summary>
		/// Used to sort accounts by their name
		/// </summary>
		/// <param name="obj">The account to compare against</param>
		/// <returns>Either 0,1 or -1</returns>
		public int CompareTo( object obj )
		{
			if( obj is ReportingService )
			{
				// Ordering ignores case, while Equals compares names case-sensitively, so "Spam"
				// and "spam" sort as equal but are not Equal.
				return string.Compare( name, ( (ReportingService)obj ).Name, StringComparison.OrdinalIgnoreCase );
			}
			else
			{
				// Any non-service object sorts before this one.
				return 1;
			}
		}

		public override bool Equals( object obj )
		{
			return ( ( obj is ReportingService ) && ( string.Equals( name, ( (ReportingService)obj ).Name ) ) );
		}

		public override int GetHashCode()
		{
			// Throws when name is null, so unnamed services cannot be used as dictionary or set
			// keys.
			return name.GetHashCode();
		}

		private string name;
		private string emailTo;
		private EmailAccount sendAccount;
		private string symbolText;
		private Filter.FilterTextColour symbolTextColour;
		private string symbolColour;
		private bool accountDomainOnly;
		private string emailContent;
		private bool enabled = true;
	}
}
