/*
 * Immutable value record holding a level number, node counts and an average degree.
 */
namespace Lorrovex.Ann;

public readonly record struct AnnHnswLevelStats(int Level, int Nodes, int Isolated, double AverageDegree);
