/*
 * Members are numbered by position from DE = 0 to SK = 16, seventeen in all.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum LanguageTypeUI
    {
        DE,
        CS,
        DA,
        EN,
        ES,
        FI,
        FR,
        HR,
        HU,
        IT,
        NL,
        PL,
        RU,
        SL,
        SR,
        SV,
        SK,
    }
}
