/*
 * Converts a LitJson number of any stored numeric kind to a long.
 */
using UnityEngine;
using LitJson;

namespace LitJson {
    /// <summary>
    /// Helper methods for LitJson's JsonData.
    /// </summary>
    public static class LitJsonExtensions {

        public static long ToNumber(this JsonData jd) {
            if (jd.IsInt) {
                return (int)jd;
            } else if (jd.IsDouble) {
                // Doubles are truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                return (long)(double)jd;
            }

            return (long)jd;
        }

    }
}
