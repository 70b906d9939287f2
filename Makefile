# Builds the monitor and the stand-ins for what Windows gives it (see README.md).
all: bin/RbMonitor64.exe bin/libpdh.so bin/ReadyBoost.exe

bin/RbMonitor64.exe: src/RbMonitor64.cs
	mkdir -p bin
	mcs -platform:anycpu -out:$@ $<

bin/libpdh.so: stubs/pdh.c
	mkdir -p bin
	cc -shared -fPIC -o $@ $<

bin/ReadyBoost.exe: stubs/ReadyBoost.cs bin/RbMonitor64.exe
	mcs -r:bin/RbMonitor64.exe -out:$@ $<

test: all
	bash tests/run.sh

.PHONY: all test
