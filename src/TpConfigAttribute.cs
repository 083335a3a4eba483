/*
 * Marker attribute that carries no data and may appear once per class.
 */
using System;

namespace Telderix.Applications.Common {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TpConfigAttribute : Attribute {
    }
}
