using System;
using System.Security.Cryptography;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// Enum defining our cipher block mode types
    /// </summary>
    enum CipherMode
    {
        /// <summary>
        /// Members are numbered implicitly from 0 in this order.
        /// </summary>
        ECB,
        CBC,
        CFB,
        OFB
    }
}
