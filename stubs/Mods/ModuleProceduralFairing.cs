// Stand-in for the game's procedural fairing module. The plug-in only looks for a module whose type
// name holds "Fairing"; the host's rebuild gives the part fresh materials, as a fairing rebuild does.
public class ModuleProceduralFairing : PartModule { }
