using System.Net.Sockets;
using SOLROTIA.Logging;


namespace SOLROTIA.NatDetection.Client
{
	/// <summary>
	/// NAT classification values exchanged with the relay server, so the numbers must stay stable.
	/// </summary>
	public enum NatType
	{
		Error_Detecting_Nat = -1, 
		No_UDP_Access = 0, 
		Bad_Symmetric_Nat = 1,
		Good_Symmetric_Nat = 2,
		/// <summary>
		/// The numbers fix each kind on the wire; the "Bad"/"Good" pairs are separate values.
		/// </summary>
		Bad_EPIndFilter_EPDepMapping = 3, // certain cases of Easy NAT Traversal (ENAT)
		Good_EPIndFilter_EPDepMapping = 4, // certain cases of Easy NAT Traversal (ENAT)
		Restricted_Port_Cone = 5,
		Restricted_Port_Cone_NeedToSendFirst = 6,
		Restricted_Cone = 7,
		Restricted_Cone_NeedToSendFirst = 8,
		Full_Cone = 9, 
		Full_Cone_NeedToSendFirst = 10,
		Direct_Internet_With_Firewall = 11,
		Direct_Internet = 12,

		// legacy NAT
		Symmetric = 13,
		EPIndFilter_EPDepMapping = 14,
	}

}
