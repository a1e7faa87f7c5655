/*
 * Reads the timestamp element that WsdlContractTimestampAttribute.ExportContract writes into a
 * port type's documentation, and attaches a WsdlContractTimestampAttribute holding the parsed time
 * and culture to the imported contract's behaviors. ServiceEndpointCollectionRepository.Resolve
 * registers this importer, and Get caches endpoints only when the first contract carries that
 * behavior.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;
using System.ServiceModel.Description;

using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Alrero.ServiceProxy.WCF.Metadata
{
  public class WsdlContractTimestampImporter : IWsdlImportExtension
  {
    #region IWsdlImportExtension Members

    public void BeforeImport( System.Web.Services.Description.ServiceDescriptionCollection wsdlDocuments , XmlSchemaSet xmlSchemas , System.Collections.Generic.ICollection<System.Xml.XmlElement> policy )
    {
    }

    public void ImportContract( System.ServiceModel.Description.WsdlImporter importer , System.ServiceModel.Description.WsdlContractConversionContext context )
    {
      // A port type without documentation is left as it is.
      if( context.WsdlPortType.Documentation != null && context.WsdlPortType.DocumentationElement != null )
      {
        WsdlContractTimestampAttribute timestampAttribute = new WsdlContractTimestampAttribute();
        DateTime? stamp = null;
        CultureInfo culture = null;
        // The match is by local name and namespace, so the prefix used in the document doesn't
        // matter, and only the first match is read.
        XmlNodeList xmlNodeList = context.WsdlPortType.DocumentationElement.GetElementsByTagName( WsdlContractTimestampAttribute.ContractWsdlTimestampElementName , WsdlContractTimestampAttribute.ContractWsdlTimestampNamespace );
        if( xmlNodeList.Count > 0 )
        {
          culture = new CultureInfo( xmlNodeList.Item( 0 ).Attributes[ WsdlContractTimestampAttribute.CultureNameAttributeName ].Value );
          // The export formats with this same pattern taken from the named culture, so the text
          // parses back to the exported value.
          stamp = DateTime.ParseExact( xmlNodeList.Item( 0 ).Attributes[ WsdlContractTimestampAttribute.TimeStampAttributeName ].Value , culture.DateTimeFormat.UniversalSortableDateTimePattern , culture );
        }
        // With no element, the contract gets no behavior, and the repository won't cache it.
        if( stamp.HasValue )
        {
          timestampAttribute.CultureInfo = culture;
          timestampAttribute.TimeStamp = stamp.Value;
          context.Contract.Behaviors.Add( timestampAttribute );
        }
      }
    }

    public void ImportEndpoint( System.ServiceModel.Description.WsdlImporter importer , System.ServiceModel.Description.WsdlEndpointConversionContext context )
    {
    }

    #endregion
  }
}
