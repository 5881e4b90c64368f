// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.UI.Picker): the user's clicks
// in Tekla. Each call hands over the next of the "picks" of the open model file (see ModelFile.cs), in
// the order asked; with no pick left it throws "User interrupt", as Tekla does when the user cancels.
using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.UI
{
    public class Picker
    {
        public enum PickObjectEnum
        {
            PICK_ONE_OBJECT,
            PICK_ONE_PART
        }

        public enum PickObjectsEnum
        {
            PICK_N_OBJECTS,
            PICK_N_PARTS
        }

        public ModelObject PickObject(PickObjectEnum type, string prompt)
        {
            ModelFile file = OpenModel();
            List<ModelObject> picked = file.CreatePicked(file.NextPick(prompt), prompt);
            if (picked.Count != 1)
                throw new InvalidOperationException("One object was to be picked for '" + prompt + "', but the pick names " + picked.Count + ".");

            return picked[0];
        }

        public ModelObjectEnumerator PickObjects(PickObjectsEnum type, string prompt)
        {
            ModelFile file = OpenModel();
            return new ModelObjectEnumerator(file.CreatePicked(file.NextPick(prompt), prompt));
        }

        public Point PickPoint(string prompt)
        {
            ModelFile file = OpenModel();
            return file.ReadPickedPoint(file.NextPick(prompt), prompt);
        }

        private static ModelFile OpenModel()
        {
            ModelFile file = ModelFile.Connect();
            if (file == null)
                throw new InvalidOperationException("No Tekla model is open: " + ModelFile.PathSetting + " names no model file.");

            return file;
        }
    }
}
