/*
 * Holds one decoded payload pair: its key text and its value text.
 */
namespace YahooPlugin
{
  public class DataField
  {
    public string Field = "";
    public string Data = "";

    public DataField(string _field, string _data)
    {
      Field = _field;
      Data = _data;
    }
  }
}
