/*
 * Runs every requested packing algorithm against every container in parallel and collects one
 * ContainerPackingResult per container. For each container and algorithm pair, it builds the
 * algorithm from its ID, copies the items, times the run and fills in two packed-volume
 * percentages. The inner and outer loops share one lock object when adding to their lists. Each
 * container's results are sorted by algorithm name, but the order of containers in the returned
 * list follows completion and can differ between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ObnoRex.ContainerPacking.Algorithms;
using ObnoRex.ContainerPacking.Entities;

namespace ObnoRex.ContainerPacking
{
    public static class PackingService
    {
        public static List<ContainerPackingResult> Pack(List<Container> containers, List<Item> itemsToPack, List<int> algorithmTypeIDs)
        {
            object sync = new object();
            List<ContainerPackingResult> containerPackingResults = new List<ContainerPackingResult>();

            Parallel.ForEach(containers, container => {
                ContainerPackingResult containerPackingResult = new ContainerPackingResult();
                containerPackingResult.ContainerID = container.ID;

                Parallel.ForEach(algorithmTypeIDs, algorithmTypeID =>
                {
                    IPackingAlgorithm packingAlgorithm = GetPackingAlgorithmFromTypeID(algorithmTypeID);

                    List<Item> items = new List<Item>();
                    // Each run gets fresh Item instances built from the ID, the three dimensions
                    // and the quantity, so parallel runs never share item objects.
                    itemsToPack.ForEach(item => { items.Add(new Item(item.ID, item.Dim1, item.Dim2, item.Dim3, item.Quantity)); });

                    // Only the Run call is timed, not the algorithm lookup or the item copy.
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    var algorithmPackingResult = packingAlgorithm.Run(container, items);//出力
                    stopwatch.Stop();
                    algorithmPackingResult.PackTimeInMilliseconds = stopwatch.ElapsedMilliseconds;

                    // The volume is recomputed from the dimensions here rather than read from
                    // container.Volume.
                    decimal containerVolume = container.Length * container.Width * container.Height;
                    decimal packedItemsVolume = algorithmPackingResult.PackedItems.Sum(i => i.Volume);
                    decimal unpackedItemsVolume = algorithmPackingResult.UnpackedItems.Sum(i => i.Volume);
                    // Example: a 10 × 10 × 10 container (1000) with 250 packed and 250 unpacked
                    // gives 25.00 percent of the container and 50.00 percent of the items. Decimal
                    // division by zero throws, so a zero-volume container, or items with no total
                    // volume, ends Pack with an AggregateException from Parallel.ForEach.
                    algorithmPackingResult.PercentContainerVolumePacked = Math.Round((packedItemsVolume / containerVolume * 100), 2);
                    algorithmPackingResult.PercentItemVolumePacked = Math.Round((packedItemsVolume / (packedItemsVolume + unpackedItemsVolume) * 100), 2);

                    lock (sync) { containerPackingResult.AlgorithmPackingResults.Add(algorithmPackingResult); }
                });

                // This runs after the inner Parallel.ForEach has returned, so all of this
                // container's results are present before sorting by AlgorithmName.
                containerPackingResult.AlgorithmPackingResults = containerPackingResult.AlgorithmPackingResults.OrderBy(r => r.AlgorithmName).ToList();

                lock (sync) { containerPackingResults.Add(containerPackingResult); }
            });

            return containerPackingResults;
        }

        /// <summary>
        /// Only EB_AFIT is recognized. Any other ID throws, and inside Pack that exception reaches
        /// the caller wrapped in an AggregateException.
        /// </summary>
        public static IPackingAlgorithm GetPackingAlgorithmFromTypeID(int algorithmTypeID)
        {
            switch (algorithmTypeID)
            {
                case (int)AlgorithmType.EB_AFIT: return new EB_AFIT();
                default: throw new Exception("Invalid algorithm type.");
            }
        }
    }
}
