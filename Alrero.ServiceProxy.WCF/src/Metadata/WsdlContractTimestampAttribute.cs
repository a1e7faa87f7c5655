using System;
using System.Globalization;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;

using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Alrero.ServiceProxy.WCF.Metadata
{
  /// <summary>
  /// Adds a specific timestampt to the generated wsdl so that <see cref="WsdlContractTimestampImporter">importers</see> can tell
  /// if the client-side contract is in sync or not with the service-side contract.
  /// </summary>
  [AttributeUsage( AttributeTargets.Interface , AllowMultiple = false , Inherited = true )]
  public sealed class WsdlContractTimestampAttribute : Attribute , IWsdlExportExtension , IContractBehavior
  {
    /// <summary>
    /// These names and the namespace are the wire format WsdlContractTimestampImporter searches
    /// for; changing them on one side only means clients no longer find the stamp.
    /// </summary>
    public static readonly string ContractWsdlTimestampNamespace = "http://schema.contractstamp.example/ServiceModel/Wsdl";

    public static readonly string PrefixContractWsdlTimestampElementName = "rd";
    public static readonly string ContractWsdlTimestampElementName = "contractWsdlTimestamp";
    public static readonly string TimeStampAttributeName = "timeStamp";
    public static readonly string CultureNameAttributeName = "cultureName";
    #region //private attributes
    private DateTime _timeStamp;

    private CultureInfo _cultureInfo;
    #endregion

    #region //constructors methods
    /// <summary>
    /// Uses the current culture at the moment the attribute is instantiated, that is, on the side
    /// that reads the attribute from the interface.
    /// </summary>
    public WsdlContractTimestampAttribute()
    {
      _cultureInfo = CultureInfo.CurrentCulture;
    }

    public WsdlContractTimestampAttribute( int cultureId ) : this( cultureId , true )
    {
    }

    public WsdlContractTimestampAttribute( int cultureId , bool useUserOverrides )
    {
      _cultureInfo = new CultureInfo( cultureId , useUserOverrides );
    }

    public WsdlContractTimestampAttribute( string cultureName ) : this( cultureName , true )
    {
    }

    public WsdlContractTimestampAttribute( string cultureName , bool useUserOverrides )
    {
      _cultureInfo = new CultureInfo( cultureName , useUserOverrides );
    }
    #endregion

    #region //public properties
    /// <summary>
    /// Gets or sets the timestamp of the wsdl definition.
    /// </summary>
    public DateTime TimeStamp
    {
      get { return _timeStamp; }
      set { _timeStamp = value; }
    }

    /// <summary>
    /// Gets or sets the culture info of the time stamp element
    /// </summary>
    public CultureInfo CultureInfo
    {
      get { return _cultureInfo; }
      set { _cultureInfo = value; }
    }
    #endregion

    #region IContractBehavior Members
    /// <summary>
    /// Empty hooks; implementing IContractBehavior lets the importer put this type into
    /// Contract.Behaviors, where the repository reads the stamp.
    /// </summary>
    public void AddBindingParameters( ContractDescription description , ServiceEndpoint endpoint , BindingParameterCollection parameters ) { }

    public void ApplyClientBehavior( ContractDescription description , ServiceEndpoint endpoint , ClientRuntime proxy ) { }

    public void ApplyDispatchBehavior( ContractDescription contractDescription , ServiceEndpoint endpoint , DispatchRuntime dispatchRuntime ) { }

    public void Validate( ContractDescription description , ServiceEndpoint endpoint ) { }
    #endregion

    #region IWsdlExportExtension Members
    public void ExportContract( WsdlExporter exporter , WsdlContractConversionContext context )
    {
      // Any text documentation on the port type is replaced, so the stamp element is the only
      // documentation content clients see.
      if( context == null )
        throw new ArgumentNullException( "context" );

      // For easier inspection and better assurance the engineer has deployed the service, we clear out the existing documentation
      // from the WSDL description to display the timestamp
      context.WsdlPortType.Documentation = string.Empty;

      XmlDocument wsdlDoc = context.WsdlPortType.DocumentationElement.OwnerDocument;
      XmlElement dtStampElement = wsdlDoc.CreateElement( PrefixContractWsdlTimestampElementName , ContractWsdlTimestampElementName , ContractWsdlTimestampNamespace );
      // The stamp is the export time, so each export writes a new value and overwrites TimeStamp
      // on this shared attribute instance. The pattern has no fractional seconds, so two exports
      // within one second produce equal text.
      _timeStamp = DateTime.UtcNow;
      dtStampElement.SetAttribute( TimeStampAttributeName , _timeStamp.ToString( _cultureInfo.DateTimeFormat.UniversalSortableDateTimePattern , _cultureInfo.DateTimeFormat ) );
      // The culture name travels with the stamp so the importer can parse it with the same
      // culture's pattern.
      dtStampElement.SetAttribute( CultureNameAttributeName , _cultureInfo.Name );

      context.WsdlPortType.DocumentationElement.AppendChild( dtStampElement );
    }

    public void ExportEndpoint( WsdlExporter exporter , WsdlEndpointConversionContext context )
    {
    }
    #endregion
  }
}
