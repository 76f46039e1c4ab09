using System;
using EvreRio;
using VelroRio.Protocol;

namespace VelroRio.Filter
{
    /// <summary>
    /// A package's update engine: builds its product list from the package config (Prepare) and
    /// lets the user leave products out.
    /// </summary>
    public abstract class FilterInterface
    {
        public abstract UpdateServerResult Prepare(ProtocolBase protocol);

        public abstract ProductListBase GetProductList();

        public abstract void ExceptItem(Object removeSelect, bool except);

        public virtual bool GetSelfUpdate()
        {
            return false;
        }
    }
}
