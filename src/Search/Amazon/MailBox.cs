/*
 * Plain holder pairing an input string, an output string and a cancellation token.
 */
using System.Threading;

namespace Velnefen.Search.Amazon
{
  internal class MailBox
  {
    //入力
    public string input;
    //出力
    public string output;
    public CancellationToken token;
  }
}
