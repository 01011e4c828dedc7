/*
 * Integer codes for variable data types, which variable settings store as numeric strings, and a
 * separate set of numbered uint message codes.
 */
namespace LorlaRex
{
    public enum SOLTATROType
    {
        Bit = 0,
        SignedByte = 1,
        Byte = 2,
        SignedWord = 3,
        Word = 4,
        SignedDWord = 5,
        DWord = 6,
        Float = 7,
        Double = 8,
        String = 9,
        Array = 10,
        /// <summary>
        /// Array and Struct need extra settings: an element type and length, or a structure name.
        /// </summary>
        Struct = 11
    }

    public enum LorlaRexICPMessage : uint
    {
      SAVE_ALL_PROJECTS = 1,
      PROJECT_CHANGING_BY_CONNECTOR = 2,
      REFRESH_PROJECT_INFO       = 3,
      CREATE_NEW_PROJECT         = 4,
      CLOSE_PROJECT              = 5,
      OPEN_PROJECT               = 6,
      START_IMPORT               = 7
    }
}
