using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AlvoZo.Display
{
    /// <summary>
    /// Adds temporary text dots to the document and deletes them all on Dispose.
    /// </summary>
    internal class TextDotManager : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly HashSet<Guid> _dotIds = new HashSet<Guid>();

        public TextDotManager(RhinoDoc doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Returns the new dot's id, or Guid.Empty when the document did not add it.
        /// </summary>
        public Guid AddTextDot(Point3d location, string text, ObjectAttributes attributes)
        {
            var id = _doc.Objects.AddTextDot(new TextDot(text, location), attributes);
            if (id != Guid.Empty)
                _dotIds.Add(id);
            return id;
        }

        public bool Contains(Guid id)
        {
            return _dotIds.Contains(id);
        }

        public void Dispose()
        {
            foreach (var id in _dotIds)
                _doc.Objects.Delete(id, true);
            _dotIds.Clear();
        }
    }
}
