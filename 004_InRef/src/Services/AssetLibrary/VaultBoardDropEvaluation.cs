/*
 * Holds three flags for a vault board drop evaluation.
 */
namespace InRef.Services.AssetLibrary;

internal readonly record struct VaultBoardDropEvaluation(
	bool HasVaultIntent,
	bool CanDrop,
	bool CanCreateBoard);
