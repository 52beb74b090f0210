// Stand-in for the epcwrapperLib COM interop assembly: the interface of the OPSWAT wrapper with the
// members that OpswatManager calls. Each check takes the literal's values and tells whether the
// endpoint passes it.
namespace epcwrapperLib
{
    public interface OpswatWrapper
    {
        bool EvaluateOPSWATAV(string values);

        bool EvaluateOPSWATPFW(string values);

        bool EvaluateOPSWATAS(string values);

        bool EvaluateOPSWATAM4(string values);

        bool EvaluateOPSWATPFW4(string values);

        void EvaluateOPSWATEND();
    }
}
