/*
 * Declares the abstract contract for a packing algorithm: pack a list of items into one container
 * and return the result.
 */
using System.Collections.Generic;
using ObnoRex.ContainerPacking.Entities;

namespace ObnoRex.ContainerPacking.Algorithms
{
    public abstract class AlgorithmBase
    {
        #region Container Packing
        public abstract ContainerPackingResult Run(Container container, List<Item> items);
        #endregion
    }
}
