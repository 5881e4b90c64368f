/*
 * Wraps access to a Tekla model. Callers connect first and then use Model, or report a
 * not-connected issue.
 */
using FemBeam.Import.Models;
using Tekla.Structures.Model;
using TsModel = Tekla.Structures.Model.Model;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal interface ITeklaModelGateway
    {
        TsModel Model { get; }
        bool IsConnected { get; }
        bool TryConnect(out string errorMessage);
        ImportIssue CreateNotConnectedIssue();
    }
}
