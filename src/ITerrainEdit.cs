/*
 * A named terrain edit in steps: Verify, Open, Remember, Prepare, Ready, Write and Save, plus
 * Restore; the checks give a reason on failure.
 */
namespace WeaponsOfMassDestruction
{
    public interface ITerrainEdit
    {
        string Name { get; }
        bool Verify(out string why);
        bool Open(out string why);
        void Remember();
        bool Prepare(out string why);
        bool Ready(out string why);
        void Write();
        bool Save(out string why);
        void Restore();
    }
}
