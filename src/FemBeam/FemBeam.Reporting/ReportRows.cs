namespace FemBeam.Reporting
{
}
