namespace FemBeam
{
    public partial class MainWindow
    {
    }
}
