/*
 * Changes the profile of one Tekla beam, found by its numeric object id, and commits the change.
 * The method connects, validates the arguments, selects the object, sets the profile string and
 * then calls Modify and CommitChanges. Each failure returns false with a message and does not
 * throw.
 */
using System;
using FemBeam.Import.Abstractions;
using Tekla.Structures.Model;
using TsModel = Tekla.Structures.Model.Model;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaBeamWriter
    {
        private readonly ITeklaModelGateway _gateway;

        public TeklaBeamWriter(ITeklaModelGateway gateway)
        {
            if (gateway == null)
                throw new ArgumentNullException("gateway");

            _gateway = gateway;
        }

        /// <summary>
        /// Returns true once Modify has succeeded and CommitChanges has been called. When it
        /// returns false, error holds the reason.
        /// </summary>
        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string error)
        {
            error = null;

            string connectError;
            // The connection is checked before the arguments. With no Tekla session, even an empty
            // id reports the connection message.
            if (!_gateway.TryConnect(out connectError))
            {
                error = string.IsNullOrWhiteSpace(connectError) ? "Tekla Structures is not connected." : connectError;
                return false;
            }

            if (string.IsNullOrWhiteSpace(sourceObjectId))
            {
                error = "Imported Tekla beam has no source object id.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(profileString))
            {
                error = "Target profile string is empty.";
                return false;
            }

            int id;
            // The id must be a decimal integer. For example, "1234" parses to 1234, while "12a" or
            // a value beyond the Int32 range fails here.
            if (!int.TryParse(sourceObjectId, out id))
            {
                error = "Invalid Tekla source object id: " + sourceObjectId;
                return false;
            }

            try
            {
                TsModel model = _gateway.Model;
                if (model == null)
                {
                    error = "Tekla model instance is not available.";
                    return false;
                }

                global::Tekla.Structures.Identifier tid = new global::Tekla.Structures.Identifier();
                tid.ID = id;

                // The as-cast gives the same null result for a missing object and for a non-beam
                // object such as a plate.
                Beam beam = model.SelectModelObject(tid) as Beam;
                if (beam == null)
                {
                    error = "Tekla object was not found or is not a beam.";
                    return false;
                }

                if (beam.Profile == null)
                    beam.Profile = new Profile();

                beam.Profile.ProfileString = profileString;

                if (!beam.Modify())
                {
                    error = "Tekla beam Modify() failed.";
                    return false;
                }

                // CommitChanges runs only after a successful Modify.
                model.CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the Tekla calls becomes the returned error message.
                error = ex.Message;
                return false;
            }
        }
    }
}
