# Shared state of the Windows tool stand-ins in this folder (sc.exe, netsh.exe, schtasks.exe):
# one folder, $ERP_SAHTE_DURUM or /tmp/erp-sahte, one JSON file per tool.
import json
import os
import sys


def klasor():
    yol = os.environ.get("ERP_SAHTE_DURUM") or "/tmp/erp-sahte"
    os.makedirs(yol, exist_ok=True)
    return yol


def oku(ad, varsayilan):
    yol = os.path.join(klasor(), ad)
    if not os.path.exists(yol):
        return varsayilan
    with open(yol, encoding="utf-8") as f:
        return json.load(f)


def yaz(ad, veri):
    yol = os.path.join(klasor(), ad)
    with open(yol + ".yeni", "w", encoding="utf-8") as f:
        json.dump(veri, f, ensure_ascii=False, indent=2)
    os.replace(yol + ".yeni", yol)


def bitir(metin, kod=0):
    """Prints the tool's answer and exits with its code."""
    print(metin)
    sys.exit(kod)
