namespace FE3HAccess.Game;

// Counts per support rank: C / C+ / B / B+ / A / A+, then any-gender, male,
// and female S supports.
internal readonly record struct SupportFlags(int C, int CPlus, int B, int BPlus,
	int A, int APlus, int SAny, int SMale, int SFemale);
