SybeRo.exe: src/SybeRo.cs stubs/WindowsRuntime.cs
	mcs -out:$@ -r:System.Drawing -r:System.Web.Extensions $^

test: SybeRo.exe
	sh tests/run.sh
