/*
 * Writes a FrameModel to disk as an indented JSON object that holds a Name and five arrays: Nodes,
 * Members, Supports, NodalLoads and MemberLoads. WriteFrameModel lays out the objects and calls
 * the typed WriteProp overloads, each of which appends one "name": value line. Indent sets the
 * nesting and Escape handles quotes and backslashes. The whole text is built in memory and written
 * in a single call at the end, so an exception raised while building leaves the target file
 * untouched.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using FemBeam.FrameEngine.Core;

namespace FemBeam.TemporaryStructuresUi
{
    internal static class TemporaryStructureSamFrameExporter
    {
        /// <summary>
        /// Both arguments are checked before any text is built. Within each object, the last
        /// property is passed comma = false, and the other properties pass true. Together with the
        /// index check after each closing brace, this keeps trailing commas out of the output,
        /// which strict JSON parsers reject.
        /// </summary>
        public static void WriteFrameModel(string fileName, FrameModel model)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("File name is empty.", nameof(fileName));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("{");

            WriteProp(sb, 1, "Name", model.Name, true);

            sb.AppendLine(Indent(1) + "\"Nodes\": [");

            for (int i = 0; i < model.Nodes.Count; i++)
            {
                FrameNode n = model.Nodes[i];

                sb.AppendLine(Indent(2) + "{");
                WriteProp(sb, 3, "Id", n.Id, true);
                WriteProp(sb, 3, "Name", n.Name, true);
                WriteProp(sb, 3, "X", n.X, true);
                WriteProp(sb, 3, "Z", n.Z, false);
                sb.Append(Indent(2) + "}");
                // Every element except the last gets a comma. With three nodes, i = 0 and i = 1
                // end with "," and i = 2 ends with nothing. An empty list writes the opening "["
                // line followed directly by "],".
                sb.AppendLine(i < model.Nodes.Count - 1 ? "," : "");
            }

            sb.AppendLine(Indent(1) + "],");

            sb.AppendLine(Indent(1) + "\"Members\": [");

            for (int i = 0; i < model.Members.Count; i++)
            {
                FrameMember m = model.Members[i];

                sb.AppendLine(Indent(2) + "{");
                WriteProp(sb, 3, "Id", m.Id, true);
                WriteProp(sb, 3, "Name", m.Name, true);
                WriteProp(sb, 3, "StartNodeId", m.StartNodeId, true);
                WriteProp(sb, 3, "EndNodeId", m.EndNodeId, true);
                WriteProp(sb, 3, "E", m.E, true);
                WriteProp(sb, 3, "A", m.A, true);
                WriteProp(sb, 3, "I", m.I, true);
                WriteProp(sb, 3, "ProfileName", m.ProfileName, true);
                WriteProp(sb, 3, "ReleaseStartRy", m.ReleaseStartRy, true);
                WriteProp(sb, 3, "ReleaseEndRy", m.ReleaseEndRy, false);
                sb.Append(Indent(2) + "}");
                sb.AppendLine(i < model.Members.Count - 1 ? "," : "");
            }

            sb.AppendLine(Indent(1) + "],");

            sb.AppendLine(Indent(1) + "\"Supports\": [");

            for (int i = 0; i < model.Supports.Count; i++)
            {
                FrameSupport s = model.Supports[i];

                sb.AppendLine(Indent(2) + "{");
                WriteProp(sb, 3, "NodeId", s.NodeId, true);
                // The support conditions are cast to int, so the file stores each enum's numeric
                // value rather than its name.
                WriteProp(sb, 3, "Ux", (int)s.Ux, true);
                WriteProp(sb, 3, "Uz", (int)s.Uz, true);
                WriteProp(sb, 3, "Ry", (int)s.Ry, true);
                WriteProp(sb, 3, "Kx", s.Kx, true);
                WriteProp(sb, 3, "Kz", s.Kz, true);
                WriteProp(sb, 3, "Kr", s.Kr, false);
                sb.Append(Indent(2) + "}");
                sb.AppendLine(i < model.Supports.Count - 1 ? "," : "");
            }

            sb.AppendLine(Indent(1) + "],");

            sb.AppendLine(Indent(1) + "\"NodalLoads\": [");

            for (int i = 0; i < model.NodalLoads.Count; i++)
            {
                FrameNodalLoad l = model.NodalLoads[i];

                sb.AppendLine(Indent(2) + "{");
                WriteProp(sb, 3, "NodeId", l.NodeId, true);
                WriteProp(sb, 3, "Fx", l.Fx, true);
                WriteProp(sb, 3, "Fz", l.Fz, true);
                WriteProp(sb, 3, "My", l.My, true);
                WriteProp(sb, 3, "LoadCase", l.LoadCase, false);
                sb.Append(Indent(2) + "}");
                sb.AppendLine(i < model.NodalLoads.Count - 1 ? "," : "");
            }

            sb.AppendLine(Indent(1) + "],");

            sb.AppendLine(Indent(1) + "\"MemberLoads\": [");

            for (int i = 0; i < model.MemberLoads.Count; i++)
            {
                FrameMemberLoad l = model.MemberLoads[i];

                sb.AppendLine(Indent(2) + "{");
                WriteProp(sb, 3, "MemberId", l.MemberId, true);
                WriteProp(sb, 3, "QxStart", l.QxStart, true);
                WriteProp(sb, 3, "QzStart", l.QzStart, true);
                WriteProp(sb, 3, "QxEnd", l.QxEnd, true);
                WriteProp(sb, 3, "QzEnd", l.QzEnd, true);
                WriteProp(sb, 3, "StartRatio", l.StartRatio, true);
                WriteProp(sb, 3, "EndRatio", l.EndRatio, true);
                // The reference frame is also stored as its numeric enum value.
                WriteProp(sb, 3, "ReferenceFrame", (int)l.ReferenceFrame, true);
                WriteProp(sb, 3, "LoadCase", l.LoadCase, false);
                sb.Append(Indent(2) + "}");
                sb.AppendLine(i < model.MemberLoads.Count - 1 ? "," : "");
            }

            // The last array takes no comma because only the root's closing brace follows it.
            sb.AppendLine(Indent(1) + "]");

            sb.AppendLine("}");

            // Any existing file is overwritten. Encoding.UTF8 writes a byte order mark at the
            // start of the file.
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }

        private static void WriteProp(StringBuilder sb, int indent, string name, string value, bool comma)
        {
            sb.Append(Indent(indent));
            sb.Append("\"");
            sb.Append(Escape(name));
            sb.Append("\": \"");
            // A null string is written as "" rather than JSON null, so a reader cannot tell null
            // from empty.
            sb.Append(Escape(value ?? string.Empty));
            sb.Append("\"");
            sb.AppendLine(comma ? "," : "");
        }

        /// <summary>
        /// Invariant culture keeps the number free of locale-specific signs or separators.
        /// </summary>
        private static void WriteProp(StringBuilder sb, int indent, string name, int value, bool comma)
        {
            sb.AppendLine(
                Indent(indent) +
                "\"" +
                Escape(name) +
                "\": " +
                value.ToString(CultureInfo.InvariantCulture) +
                (comma ? "," : ""));
        }

        /// <summary>
        /// The format "0.############" gives at most twelve decimals, never an exponent, and drops
        /// trailing zeros. For example, 3.0 becomes "3", 0.25 becomes "0.25", and 2.1e11 becomes
        /// "210000000000". Magnitudes below 5e-13 round to "0", so "-0" can appear for tiny
        /// negative values.
        /// </summary>
        private static void WriteProp(StringBuilder sb, int indent, string name, double value, bool comma)
        {
            sb.AppendLine(
                Indent(indent) +
                "\"" +
                Escape(name) +
                "\": " +
                value.ToString("0.############", CultureInfo.InvariantCulture) +
                (comma ? "," : ""));
        }

        /// <summary>
        /// true and false are written lowercase because bool.ToString gives "True" and "False",
        /// which JSON does not accept.
        /// </summary>
        private static void WriteProp(StringBuilder sb, int indent, string name, bool value, bool comma)
        {
            sb.AppendLine(
                Indent(indent) +
                "\"" +
                Escape(name) +
                "\": " +
                (value ? "true" : "false") +
                (comma ? "," : ""));
        }

        /// <summary>
        /// Each level adds two spaces, so level 3 gives six spaces.
        /// </summary>
        private static string Indent(int count)
        {
            return new string(' ', count * 2);
        }

        private static string Escape(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again. For example, a"b\ becomes a\"b\\.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
