namespace ArchiveCatalog
{
  public static class ByteArrayExtensions
  {
    public static RefDataBlock ToBuffer(this byte[] data) {
      return new ByteBufferAdapter(new Segment<byte>(data));
    }

    public static RefDataBlock ToBuffer(this byte[] data , int offset , int count) {
      return new ByteBufferAdapter(new Segment<byte>(data , offset , count));
    }

    /// <summary>
    /// Copies only the block's own range into a new array.
    /// </summary>
    public static byte[] ToByteArray(this RefDataBlock buffer) {
      byte[] numArray = new byte[buffer.KAUmHZjmMD()];
      System.Buffer.BlockCopy(buffer.LA4mNUmGO5() , buffer.FmLmlSrL83() , numArray , 0 , buffer.KAUmHZjmMD());
      return numArray;
    }

    /// <summary>
    /// Compares byte by byte. A null right side gives false, and a null left side throws.
    /// </summary>
    public static bool BuffersEqual(this RefDataBlock left , RefDataBlock right) {
      if ( right == null )
        return false;
      if ( left.KAUmHZjmMD() != right.KAUmHZjmMD() )
        return false;
      for ( int i = 0 ; i < left.KAUmHZjmMD() ; ++i )
      {
        if ( left.bdamwLZLa4(i) != right.bdamwLZLa4(i) )
          return false;
      }
      return true;
    }
  }
}
