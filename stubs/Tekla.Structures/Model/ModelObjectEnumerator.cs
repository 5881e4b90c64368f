// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.ModelObjectEnumerator): walks
// the objects a pick handed over, in their order.
using System.Collections.Generic;

namespace Tekla.Structures.Model
{
    public class ModelObjectEnumerator
    {
        private readonly List<ModelObject> _objects;
        private int _index = -1;

        internal ModelObjectEnumerator(List<ModelObject> objects)
        {
            _objects = objects ?? new List<ModelObject>();
        }

        public ModelObject Current
        {
            get { return _index >= 0 && _index < _objects.Count ? _objects[_index] : null; }
        }

        public bool MoveNext()
        {
            if (_index < _objects.Count)
                _index++;

            return _index < _objects.Count;
        }
    }
}
