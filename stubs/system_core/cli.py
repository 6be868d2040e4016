"""Stand-in for the project's engine (not the real one), Python 3 standard library only.

cli.py <operation> <actions file> <source> <target>: prints the operation, every action as
`key = value` and the files of the source folder. A missing source goes to stderr with exit 2.
With "protect": true in the actions it asks a secret question (`ask {json}`) and reads one line:
on end of input it says it was cancelled and exits 3, else it reports how many characters it got.
"""
import json
import os
import sys


def main(argv):
    if len(argv) != 4:
        print("usage: cli.py <operation> <actions file> <source> <target>", file=sys.stderr)
        return 2
    operation, actions_file, source, target = argv
    with open(actions_file, encoding="utf-8") as f:
        actions = json.load(f)
    print(f"operation: {operation}")
    for key, value in actions.items():
        print(f"{key} = {json.dumps(value, ensure_ascii=False)}")
    if not os.path.isdir(source):
        print(f"error: no source folder: {source}", file=sys.stderr)
        return 2
    for name in sorted(os.listdir(source)):
        print(f"file: {name}")
    print(f"target: {target}")
    if actions.get("protect") is True:
        question = {"title": "Пароль", "hint": "Результат будет защищён паролем.", "label": "Пароль",
                    "secret": True, "ok": "Защитить"}
        print("ask " + json.dumps(question, ensure_ascii=False), flush=True)
        answer = sys.stdin.readline()
        if not answer:
            print("cancelled: no password")
            return 3
        print(f"password: {len(answer.rstrip(chr(10)))} characters")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
