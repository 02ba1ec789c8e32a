/*
 * Declares an empty internal class in the CommonComponent namespace whose only member is a
 * parameterless constructor.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Web;

namespace IXROTIX.CommonComponent
{
	class CommonUtility
    {
        #region Constructors

        public CommonUtility()
		{ }

		#endregion
	}
}
