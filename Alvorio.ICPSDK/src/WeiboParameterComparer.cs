/*
 * Orders APIParameter values by Name using current-culture string comparison, which fixes the
 * order of query strings.
 */
namespace Alvorio.ICPSDK
{
    using System;
    using System.Collections.Generic;

    internal class WeiboParameterComparer : IComparer<APIParameter>
    {
        public int Compare(APIParameter x, APIParameter y)
        {
            return StringComparer.CurrentCulture.Compare(x.Name, y.Name);
        }
    }
}
