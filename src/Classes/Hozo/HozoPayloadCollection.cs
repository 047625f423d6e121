/*
 * Wraps the results of hozo detection on a set of Breps as an enumerable collection. Each item
 * pairs an identity built from two integers with its payload. Instances come only from
 * NewWithDetection, which runs the detector at the given tolerance and refuses an empty result.
 * Because of that, later calls can read the first item.
 */
using AlvoZo.Joint;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Rhino.Geometry;

namespace AlvoZo.Classes.Hozo
{
    public class HozoPayloadCollection : IEnumerable<HozoPayloadCollectionItem>
    {
        List<HozoPayloadCollectionItem> _payloads;

        /// <summary>
        /// Private. The first two tuple values become the identity and the third the payload, kept
        /// in input order.
        /// </summary>
        HozoPayloadCollection(List<Tuple<int, int, HozoPayload>> payloads)
        {
            _payloads = new List<HozoPayloadCollectionItem>();

            payloads.ForEach(p => {
                _payloads.Add(
                    new HozoPayloadCollectionItem(
                        new HozoPayloadIdentity(p.Item1, p.Item2),
                        p.Item3)
                    );
            });
        }

        static public HozoPayloadCollection NewWithDetection(List<Brep> breps, double tolerance)
        {
            var detector = new HozoDetector();
            var detected = detector.DetectHozo(breps, tolerance);
            // An empty result is an error: the first detector exception's message and stack trace
            // are rethrown, or a generic message if none was recorded.
            if (detected.Count == 0)
            {
                var exceptions = detector.GetExceptions();
                if (exceptions.Count == 0) { throw new Exception("unknown error"); }
                else { throw new Exception(exceptions.First().Message + "\n" + exceptions.First().StackTrace); }
            }
            return new HozoPayloadCollection(detected);
        }

        public IEnumerator<HozoPayloadCollectionItem> GetEnumerator() { return _payloads.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void UpdateAllOffset(double offset)
        {
            _payloads.ForEach(p => { p.Payload.SetOffset(offset); });
        }

        public double GetOffset()
        {
            // Reads the first payload only; relies on the collection never being empty.
            return _payloads.First().Payload.offset;
        }
    }
}
