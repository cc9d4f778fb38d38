namespace RVT2LMV
{
    public partial class MaterialLibraryManager
    {
        void Finish() { }
    }
}
