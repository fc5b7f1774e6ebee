/*
 * Holds a start word and an end word, both fixed at construction because the setters are private;
 * nulls are stored unchanged.
 */
namespace CyveRia
{
    public class AsyncResultWordBoundaries
    {
        public AsyncResultWordBoundaries(string startWord, string endWord)
        {
            this.StartWord = startWord;
            this.EndWord = endWord;
        }

        public string StartWord { get; private set; }
        public string EndWord { get; private set; }
    }
}
