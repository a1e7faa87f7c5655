/*
 * Ranks service endpoints for selection. GetSecurityZone places an address in a security zone, and
 * CompareServiceEndpointByZone orders two endpoints by zone and then by scheme.
 */
using System;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Policy;
using System.ServiceModel.Description;

namespace Alrero.ServiceProxy.WCF
{
  internal static class Network
  {
    #region //private methods
    /// <summary>
    /// A URI scheme (http, https, net.tcp, net.pipe) matches the member of that name without its dot,
    /// ignoring case; any other text maps to Unknown, which sorts last.
    /// </summary>
    private static Scheme GetScheme( string scheme )
    {
      try
      {
        // A null scheme reaches Enum.Parse as null, and the catch below rethrows it with the
        // parameter's name.
        return (Scheme)Enum.Parse( typeof( Scheme ) , scheme?.Replace( "." , "" ) , true );
      }
      catch( ArgumentNullException )
      {
          throw new ArgumentNullException( "scheme" );
      }
      catch( ArgumentException )
      {
        return Scheme.Unknown;
      }
    } 
    #endregion

    internal static SecurityZone GetSecurityZone( Uri uri )
    {
      if( uri.IsLoopback )
        return SecurityZone.MyComputer;

      // Get local host name
      string localHostName = Dns.GetHostName();
      // The local host name and each of its DNS aliases count as this machine, compared ignoring
      // case.
      if( String.Compare( localHostName , uri.Host , true , CultureInfo.InvariantCulture ) == 0 )
        return SecurityZone.MyComputer;
      else
        foreach( string hostAlias in Dns.GetHostEntry( localHostName ).Aliases )
          if( String.Compare( hostAlias , uri.Host , true , CultureInfo.InvariantCulture ) == 0 )
            return SecurityZone.MyComputer;

      // Only the host goes into the URL handed to Zone, so the port, the path and the original
      // scheme don't affect the zone.
      return Zone.CreateFromUrl( new UriBuilder( Uri.UriSchemeHttp , uri.Host ).ToString() ).SecurityZone;
    }

    internal static int CompareServiceEndpointByZone( ServiceEndpoint x , ServiceEndpoint y )
    {
      SecurityZone sc1 = GetSecurityZone( x.Address.Uri );
      SecurityZone sc2 = GetSecurityZone( y.Address.Uri );
      // Lower SecurityZone values sort first: MyComputer, Intranet, Trusted, Internet. Each
      // comparison repeats the DNS lookups above.
      int retval = sc1.CompareTo( sc2 );
      if( retval != 0 )
        return retval;

      Scheme s1 = GetScheme( x.Address.Uri.Scheme );
      Scheme s2 = GetScheme( y.Address.Uri.Scheme );
      // Scheme order breaks ties. For example, two Intranet endpoints using net.tcp and http put
      // the net.tcp one first.
      return s1.CompareTo( s2 );
    }
  }
}
