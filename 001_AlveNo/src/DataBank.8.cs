namespace AlveNo
{
    partial class DataBank
    {
    }
}
