/*
 * Run takes a container and items and returns an AlgorithmPackingResult.
 */
using ObnoRex.ContainerPacking.Entities;
using System.Collections.Generic;

namespace ObnoRex.ContainerPacking.Algorithms
{
    public interface IPackingAlgorithm
    {
        AlgorithmPackingResult Run(Container container, List<Item> items);
    }
}
