// A class a script joins: its functions run with the joining script as `this`.
export function onCreated() {
    print(`lockable ready for ${this.name}`);
}

export function describe() {
    return `${this.name} is ${this.open ? "open" : "closed"}`;
}
