namespace TCXMLAPI
{
    /// <summary>
    /// Data type of a format column (Column.DataType). The first three are text and pad right in
    /// fixed-length files; the others pad left with zeros.
    /// </summary>
    public enum DataTypes
    {
        StringType = 0,
        CodeType = 1,
        TextType = 2,
        StringListType = 3,
        IntegerType = 4,
        NumberType = 5,
        CurrencyType = 6,
        DecimalType = 7,
        DateType = 8,
        BooleanType = 9,
        ListType = 10,
        BarCodeType = 11,
        QualifierType = 12
    }

    /// <summary>
    /// Subtype of a format column (Column.SubType), read according to its DataType.
    /// </summary>
    public enum DataSubTypes
    {
        UniverseDateSubtype = 0,
        MonthSubtype = 1,
        WeekSubType = 2,
        TimeHHMMSubType = 3,
        CurrentDateTimeSubtype = 4,
        LongDoubleSubType = 5,
        FormatedDateSubtype = 6,
        NumericSubtype = 7,
        OneZeroSubType = 8,
        BooleanSubType = 9,
        UpperTFSubType = 10,
        UniverseBooleanSubtype = 11
    }
}
