/*
 * Implements the import adapter contract for a Tekla Structures 2026 session. It delegates to
 * beam, support and floor readers and to a beam writer, all of which share one model gateway.
 * Before any work reaches Tekla, the runtime is checked: the process must be 64-bit, and the
 * loaded Tekla.Structures.Model assembly must report major version 2026. The Pick methods throw
 * InvalidOperationException when that check fails. TryConnect and TryUpdateBeamProfile return
 * false with a message instead.
 */
using System;
using System.Collections.Generic;
using FemBeam.Import.Abstractions;
using FemBeam.Import.Models;
using Tekla.Structures.Model;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaOpenApiImportAdapter : ITeklaImportAdapter
    {
        /// <summary>
        /// This value is compared only with the Major part of the loaded assembly version, so any
        /// 2025.x assembly is rejected.
        /// </summary>
        private const int TargetTeklaMajorVersion = 2026;

        private readonly TeklaModelGateway _gateway;
        private readonly TeklaBeamReader _beamReader;
        private readonly TeklaSupportReader _supportReader;
        private readonly TeklaFloorReader _floorReader;
        private readonly TeklaBeamWriter _beamWriter;

        /// <summary>
        /// All four helpers receive the same gateway instance, so a connection made in TryConnect
        /// serves each of them.
        /// </summary>
        public TeklaOpenApiImportAdapter()
        {
            _gateway = new TeklaModelGateway();
            _beamReader = new TeklaBeamReader(_gateway);
            _supportReader = new TeklaSupportReader(_gateway);
            _floorReader = new TeklaFloorReader(_gateway);
            _beamWriter = new TeklaBeamWriter(_gateway);
        }

        public string AdapterId
        {
            get { return "zennodor.fembeam.tekla.2026.openapi"; }
        }

        public string DisplayName
        {
            get { return "FemBeam Tekla Open API Adapter 2026"; }
        }

        /// <summary>
        /// The checks run in order: a running Tekla process, then the runtime, then the gateway
        /// connection. The first failure stops the sequence, and its message is returned.
        /// </summary>
        public bool TryConnect(out string errorMessage)
        {
            int processId;
            if (!TeklaProcessProbe.TryGetRunningProcessId(out processId, out errorMessage))
                return false;

            if (!TryValidateRuntime(out errorMessage))
                return false;

            return _gateway.TryConnect(out errorMessage);
        }

        /// <summary>
        /// Throws InvalidOperationException with the runtime message when the check fails.
        /// Otherwise the reader does the picking.
        /// </summary>
        public ImportedBeamDto PickMainBeam()
        {
            EnsureCompatibleRuntime();
            return _beamReader.PickMainBeam();
        }

        public IList<ImportedSupportDto> PickSupports(ImportedBeamDto beam)
        {
            EnsureCompatibleRuntime();
            return _supportReader.PickSupports(beam);
        }

        public ImportedSupportDto PickPointSupport(ImportedBeamDto beam)
        {
            EnsureCompatibleRuntime();
            return _supportReader.PickPointSupport(beam);
        }

        public IList<ImportedFloorElementDto> PickFloorElements(ImportedBeamDto beam)
        {
            EnsureCompatibleRuntime();
            return _floorReader.PickFloorElements(beam);
        }

        /// <summary>
        /// This path skips the process probe. The writer still connects through the gateway itself.
        /// </summary>
        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage)
        {
            if (!TryValidateRuntime(out errorMessage))
                return false;

            return _beamWriter.TryUpdateBeamProfile(sourceObjectId, profileString, out errorMessage);
        }

        private static void EnsureCompatibleRuntime()
        {
            string error;
            if (!TryValidateRuntime(out error))
                throw new InvalidOperationException(error);
        }

        private static bool TryValidateRuntime(out string errorMessage)
        {
            errorMessage = null;

            if (!Environment.Is64BitProcess)
            {
                errorMessage = "The FemBeam Tekla connector requires a 64-bit FemBeam process.";
                return false;
            }

            try
            {
                // Reading the type's assembly can fail when the Tekla runtime cannot be loaded,
                // and the catch below reports that case.
                Version version = typeof(global::Tekla.Structures.Model.Model).Assembly.GetName().Version;
                if (version == null)
                {
                    errorMessage = "The loaded Tekla.Structures.Model assembly has no version.";
                    return false;
                }

                if (version.Major != TargetTeklaMajorVersion)
                {
                    errorMessage =
                        "This connector targets Tekla Structures " + TargetTeklaMajorVersion + ", " +
                        "but the loaded Tekla.Structures.Model assembly is " + version + ".";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "The Tekla Structures 2026 Open API runtime could not be loaded: " + ex.Message;
                return false;
            }
        }
    }
}
