/*
 * Carries one point for a named graph: its position index and float value.
 */
namespace DrasaRio.Models;

public class GraphIndexedValue
{
    public string GraphName;
    public int Index;
    public float Value;

    public GraphIndexedValue(string graphName, int index, float value)
    {
        this.GraphName = graphName;
        this.Index = index;
        this.Value = value;
    }
}
