// The queries name the pools of Renvilia.PHP.DocComments.ObjectPool by the last part of the namespace.
global using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
