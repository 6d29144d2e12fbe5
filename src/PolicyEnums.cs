/// <summary>
/// Enumerations used for policy handling; each member takes an implicit int value, counting from 0
/// in declaration order.
/// </summary>
public enum TAnnualizedCopyMethod
{
    acmDontSet,
    acmCopyExceptNewRenewal,
    acmAlwaysCopy,
    acmSetPassedValues
};

public enum TCompanyStatus
{
    csApproved,
    csSubmitted,
    csNotSubmitted,
    csReplaced,
    csNotReplaced,
    csRenewed,
    csNotRenewed
}

public enum TPolicyType
{
    ptPolicy,
    ptBinder,
    ptQuote
}
