// Stand-in for the Tekla Structures 2026 Open API: the open Tekla model. Tekla Structures itself
// cannot be had, so the model is a JSON file named by the TEKLA_STANDIN_MODEL_FILE setting:
//
// { "beams":     [ { "id": 1001, "name": "BEAM", "class": "3", "profile": "HEA300", "material": "S355J2",
//                    "start": [0, 0, 3000], "end": [9000, 0, 3000], "height": 290, "width": 300 } ],
//   "polyBeams": [ { "id": 1501, ..., "points": [[x, y, z], ...], "height": 200, "width": 100 } ],
//   "plates":    [ { "id": 3001, "name": "HC265", ..., "contour": [[x, y, z], ...], "thickness": 265 } ],
//   "picks":     [ { "objects": [1001] }, { "objects": [2001, 2002] }, { "point": [4500, 0, 3000] } ] }
//
// Coordinates are global millimetres. "height"/"width" of a member and "thickness" of a plate stand in
// for Tekla's profile catalogue. "picks" are the user's clicks: each Picker call takes the next one.
// Part.Modify changes a profile in the open model; Model.CommitChanges writes the file back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    internal sealed class ModelFile
    {
        internal const string PathSetting = "TEKLA_STANDIN_MODEL_FILE";

        private static readonly string[] PartArrays = { "beams", "polyBeams", "plates" };
        private static readonly object Sync = new object();
        private static ModelFile _open;

        private readonly string _path;
        private readonly JsonObject _root;
        private DateTime _writeTimeUtc;
        private int _nextPick;

        private ModelFile(string path, DateTime writeTimeUtc, JsonObject root)
        {
            _path = path;
            _writeTimeUtc = writeTimeUtc;
            _root = root;
        }

        /// <summary>The open model: the file the setting names, read again when it changed on disk; null when there is none.</summary>
        internal static ModelFile Connect()
        {
            lock (Sync)
            {
                string path = (Environment.GetEnvironmentVariable(PathSetting) ?? string.Empty).Trim();
                if (path.Length == 0 || !File.Exists(path))
                {
                    _open = null;
                    return null;
                }

                path = Path.GetFullPath(path);
                DateTime writeTimeUtc = File.GetLastWriteTimeUtc(path);
                if (_open == null || !string.Equals(_open._path, path, StringComparison.OrdinalIgnoreCase) || _open._writeTimeUtc != writeTimeUtc)
                {
                    JsonObject root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                    if (root == null)
                        throw new InvalidDataException("The Tekla model file " + path + " holds no JSON object.");

                    _open = new ModelFile(path, writeTimeUtc, root);
                }

                return _open;
            }
        }

        internal ModelObject Create(int id)
        {
            lock (Sync)
            {
                string kind;
                JsonObject node = FindPart(id, out kind);
                if (node == null)
                    return null;

                Part part;
                if (kind == "beams")
                {
                    part = new Beam
                    {
                        StartPoint = ReadPoint(node["start"], "start of part " + id),
                        EndPoint = ReadPoint(node["end"], "end of part " + id),
                        SectionHeight = ReadNumber(node, "height"),
                        SectionWidth = ReadNumber(node, "width")
                    };
                }
                else if (kind == "polyBeams")
                {
                    var polyBeam = new PolyBeam { SectionHeight = ReadNumber(node, "height"), SectionWidth = ReadNumber(node, "width") };
                    polyBeam.Points.AddRange(ReadPoints(node["points"], "points of part " + id));
                    part = polyBeam;
                }
                else
                {
                    var plate = new ContourPlate { Thickness = ReadNumber(node, "thickness") };
                    plate.Contour.AddRange(ReadPoints(node["contour"], "contour of part " + id));
                    part = plate;
                }

                part.Identifier.ID = id;
                part.Name = ReadText(node, "name");
                part.Class = ReadText(node, "class");
                part.Profile.ProfileString = ReadText(node, "profile");
                part.Material.MaterialString = ReadText(node, "material");
                return part;
            }
        }

        internal bool SetProfile(int id, string profileString)
        {
            lock (Sync)
            {
                string kind;
                JsonObject node = FindPart(id, out kind);
                if (node == null)
                    return false;

                node["profile"] = profileString ?? string.Empty;
                return true;
            }
        }

        internal void Save()
        {
            lock (Sync)
            {
                // Writing the model to disk has no counterpart in Tekla's CommitChanges, which
                // commits the changes to the open model without saving it.
                File.WriteAllText(_path, _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                _writeTimeUtc = File.GetLastWriteTimeUtc(_path);
            }
        }

        /// <summary>The next of the file's picks; none left means the user interrupted, as in Tekla.</summary>
        internal JsonObject NextPick(string prompt)
        {
            lock (Sync)
            {
                JsonArray picks = _root["picks"] as JsonArray;
                if (picks == null || _nextPick >= picks.Count)
                    throw new ApplicationException("User interrupt: the Tekla model file " + _path + " has no pick left for '" + prompt + "'.");

                JsonObject pick = picks[_nextPick] as JsonObject;
                _nextPick++;
                if (pick == null)
                    throw new InvalidDataException("Pick " + _nextPick + " of the Tekla model file " + _path + " is not an object.");

                return pick;
            }
        }

        internal List<ModelObject> CreatePicked(JsonObject pick, string prompt)
        {
            JsonArray ids = pick["objects"] as JsonArray;
            if (ids == null || ids.Count == 0)
                throw new InvalidDataException("The pick for '" + prompt + "' in " + _path + " names no objects.");

            var objects = new List<ModelObject>();
            foreach (JsonNode idNode in ids)
            {
                int id = idNode.GetValue<int>();
                ModelObject obj = Create(id);
                if (obj == null)
                    throw new InvalidDataException("The pick for '" + prompt + "' names object " + id + ", which " + _path + " does not hold.");

                objects.Add(obj);
            }

            return objects;
        }

        internal Point ReadPickedPoint(JsonObject pick, string prompt)
        {
            return ReadPoint(pick["point"], "the pick for '" + prompt + "'");
        }

        private JsonObject FindPart(int id, out string kind)
        {
            for (int a = 0; a < PartArrays.Length; a++)
            {
                JsonArray parts = _root[PartArrays[a]] as JsonArray;
                if (parts == null)
                    continue;

                foreach (JsonNode item in parts)
                {
                    JsonObject node = item as JsonObject;
                    if (node != null && node["id"] != null && node["id"].GetValue<int>() == id)
                    {
                        kind = PartArrays[a];
                        return node;
                    }
                }
            }

            kind = null;
            return null;
        }

        private Point ReadPoint(JsonNode node, string what)
        {
            JsonArray xyz = node as JsonArray;
            if (xyz == null || xyz.Count != 3)
                throw new InvalidDataException("The " + what + " in " + _path + " is not a point [x, y, z].");

            return new Point(xyz[0].GetValue<double>(), xyz[1].GetValue<double>(), xyz[2].GetValue<double>());
        }

        private List<Point> ReadPoints(JsonNode node, string what)
        {
            JsonArray items = node as JsonArray;
            if (items == null)
                throw new InvalidDataException("The " + what + " in " + _path + " is not a list of points.");

            var points = new List<Point>();
            foreach (JsonNode item in items)
                points.Add(ReadPoint(item, what));

            return points;
        }

        private static double ReadNumber(JsonObject node, string name)
        {
            return node[name] == null ? 0.0 : node[name].GetValue<double>();
        }

        private static string ReadText(JsonObject node, string name)
        {
            return node[name] == null ? string.Empty : node[name].GetValue<string>();
        }
    }
}
