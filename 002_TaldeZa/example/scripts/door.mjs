// A door: greets whoever touches it, closes again after a second, and joins the "lockable" class.
export function onCreated() {
    this.open = false;
    print(this.join("lockable") ? "joined lockable" : "could not join lockable");
}

export async function playertouchsme(player, times) {
    this.open = true;
    print(`${player} opened the door (touch ${times}), ${this.describe()}`);
    setTimeout(() => {
        this.open = false;
        print(`the door swings shut, ${this.describe()}`);
    }, 1000);
    await sleep(2);
    print("two seconds later the lock clicks");
}
