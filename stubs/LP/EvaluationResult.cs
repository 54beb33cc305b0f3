// Stand-in for the maker's LP.CommissionEngine.Domain.OT library (not to be had): nothing of it is read.
namespace LP.CommissionEngine.Domain.OT;

public class EvaluationResult
{
}
